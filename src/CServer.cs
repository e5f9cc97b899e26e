using System;
using System.IO;
using NDI.SLIKDA.Interop;

namespace WelnoDor
{
    /// <summary>
    /// Builds the server's tag namespace from the tag list OPCTags.txt beside the program.
    /// </summary>
    public class CServer
    {
        private NDI.SLIKDA.Interop.SLIKServer m_Svr;

        public CServer(NDI.SLIKDA.Interop.SLIKServer Svr)
        {
            m_Svr = Svr;
        }

        /// <summary>
        /// Empties the tags and adds one active, readable tag per non-blank line of OPCTags.txt.
        /// </summary>
        public void InitNamespace()
        {
            string[] tagNames = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OPCTags.txt"));
            ISLIKTags Tags = m_Svr.SLIKTags;
            Tags.Clear();
            foreach (string line in tagNames)
            {
                string tagName = line.Trim();
                if (tagName != "")
                {
                    Tags.Add(tagName, SLIKTagAccessPermissions.SLIKDA_Readable, InitialValue(tagName)).Active = true;
                }
            }
        }

        // DeviceData unboxes the current value of these columns, so they start with its type.
        private static object InitialValue(string tagName)
        {
            string tagColumn = tagName.Substring(tagName.LastIndexOf('.') + 1);
            if (tagColumn == "WGRReading" || tagColumn == "WGRTemperature")
            {
                return 0f;
            }
            if (tagColumn.StartsWith("WGRReading"))
            {
                return 0d;
            }
            return "";
        }
    }
}
