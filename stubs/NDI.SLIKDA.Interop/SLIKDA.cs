// Stand-in for the NDI.SLIKDA.Interop OPC DA server toolkit, a Windows COM component that cannot
// be had here. It keeps a plain tag database (value, quality and timestamp per tag) with only the
// members WelnoDor calls; in place of the OPC clients that would read the tags, once StartServer()
// has been called it prints one line to standard output each time a tag's value or quality changes.
using System;
using System.Collections.Generic;

namespace NDI.SLIKDA.Interop
{
    public enum SLIKTagAccessPermissions
    {
        SLIKDA_Readable = 1
    }

    public static class DefaultValues
    {
        /// <summary>Passed as the value to SetVQT: keep the tag's current value.</summary>
        public static readonly object SetVQT_Value = new object();
        /// <summary>Passed as the timestamp to SetVQT: stamp the tag with the current time.</summary>
        public static readonly object SetVQT_Timestamp = new object();
    }

    public interface ISLIKTag
    {
        string Name { get; }
        bool Active { get; set; }
        SLIKTagAccessPermissions AccessPermissions { get; }
        object Value { get; }
        void SetVQT(object value, short quality, object timestamp);
    }

    public interface ISLIKTags
    {
        int Count { get; }
        /// <summary>1-based, as in the toolkit's collections.</summary>
        ISLIKTag this[int index] { get; }
        ISLIKTag Add(string name, SLIKTagAccessPermissions accessPermissions, object initialValue);
        void Clear();
    }

    public class SLIKServer
    {
        private readonly SLIKTags m_Tags = new SLIKTags();

        public ISLIKTags SLIKTags { get { return m_Tags; } }

        public void StartServer()
        {
            m_Tags.Started = true;
        }
    }

    internal class SLIKTags : ISLIKTags
    {
        private readonly List<SLIKTag> m_List = new List<SLIKTag>();
        internal bool Started;

        public int Count { get { return m_List.Count; } }

        public ISLIKTag this[int index] { get { return m_List[index - 1]; } }

        public ISLIKTag Add(string name, SLIKTagAccessPermissions accessPermissions, object initialValue)
        {
            SLIKTag tag = new SLIKTag(this, name, accessPermissions, initialValue);
            m_List.Add(tag);
            return tag;
        }

        public void Clear()
        {
            m_List.Clear();
        }
    }

    internal class SLIKTag : ISLIKTag
    {
        private readonly SLIKTags m_Owner;
        private short m_Quality;
        private DateTime m_Timestamp = DateTime.Now;

        internal SLIKTag(SLIKTags owner, string name, SLIKTagAccessPermissions accessPermissions, object initialValue)
        {
            m_Owner = owner;
            Name = name;
            AccessPermissions = accessPermissions;
            Value = initialValue;
        }

        public string Name { get; private set; }
        public bool Active { get; set; }
        public SLIKTagAccessPermissions AccessPermissions { get; private set; }
        public object Value { get; private set; }

        public void SetVQT(object value, short quality, object timestamp)
        {
            if (value == DefaultValues.SetVQT_Value)
            {
                value = Value;
            }
            bool changed = !Equals(value, Value) || quality != m_Quality;
            Value = value;
            m_Quality = quality;
            m_Timestamp = timestamp == DefaultValues.SetVQT_Timestamp ? DateTime.Now : (DateTime)timestamp;
            if (changed && m_Owner.Started)
            {
                Console.WriteLine("{0} = {1} (quality {2}, {3:HH:mm:ss})", Name, Value, m_Quality, m_Timestamp);
            }
        }
    }
}
