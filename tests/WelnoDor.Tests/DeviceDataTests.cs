/*
 * Exercises CServer and DeviceData together against the state they share: the OPCTagIsDirty
 * registry value, OPCTags.txt, the node data file and WelnoDor.log. End-to-end tests write their
 * inputs before Start, then poll tag values until background collection has published them, while
 * parser tests call GetDataFromOPCTextFile directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using NDI.SLIKDA.Interop;
using Xunit;

// The tests share the registry key, the tag list, the data file and the log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelnoDor.Tests
{
    public class DeviceDataTests : IDisposable
    {
        private static readonly string TagListPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OPCTags.txt");
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelnoDor.log");
        /// <summary>
        /// The tests expect tags under WGR1 to be filled from this file.
        /// </summary>
        private const string DataFile1 = "C:\\Inetpub\\wwwroot\\log\\WGROPCData_1.txt";

        /// <summary>
        /// Read at construction so Dispose can put back the list that tests overwrite or delete.
        /// </summary>
        private readonly string m_ShippedTags = File.ReadAllText(TagListPath);
        private readonly SLIKServer m_Svr = new SLIKServer();
        private DeviceData m_Data;

        public DeviceDataTests()
        {
            // The logger only appends, so deleting the file keeps log assertions to this test's
            // own entries.
            File.Delete(LogPath);
            SetDirtyFlag("0");
        }

        public void Dispose()
        {
            // Null when a test only calls the parser and never starts collection.
            if (m_Data != null)
            {
                m_Data.StopDataCollection();
            }
            File.WriteAllText(TagListPath, m_ShippedTags);
            File.Delete(DataFile1);
        }

        private static void SetDirtyFlag(string value)
        {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey("Software\\Cypress"))
            {
                rk.SetValue("OPCTagIsDirty", value);
            }
        }

        private static object DirtyFlag()
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Cypress"))
            {
                return rk.GetValue("OPCTagIsDirty");
            }
        }

        // Joins the classes as Program.Main does.
        private void Start()
        {
            CServer objServer = new CServer(m_Svr);
            objServer.InitNamespace();
            m_Svr.StartServer();
            m_Data = new DeviceData(m_Svr);
            m_Data.StartDataCollection(objServer);
        }

        private object[] Values()
        {
            // The tag indexer is 1-based, hence the range from 1; the returned array is 0-based,
            // so Values()[13] is the fourteenth tag.
            return Enumerable.Range(1, m_Svr.SLIKTags.Count).Select(i => m_Svr.SLIKTags[i].Value).ToArray();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms and fails the test once 10 seconds have passed.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out waiting for the collection");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void NodeFileIsPublishedToAllItsTags()
        {
            File.WriteAllText(DataFile1, "NodeID,1,BatteryStatus,3,Reading,12.5,Unit,C,Temperature,21.25,RSSI,-60,MACAddress,00:11:22:33:44:55,"
                + "IPAddress,10.0.0.7,FriendlyName,Boiler,Timestamp,2026-12-14 08:00:00,Reading1,1.5,Reading2,2.5,Reading3,3.5,Reading4,4.5");
            Start();
            // Waits for a boxed double 4.5; a float 4.5 in that tag would not be Equal to it.
            WaitFor(() => Values()[13].Equals(4.5));
            // Types follow InitialValue's seeds: WGRReading and WGRTemperature hold float,
            // WGRReading1 to WGRReading4 hold double.
            object[] expected = { 1, 3, 12.5f, "C", "00:11:22:33:44:55", "10.0.0.7", "Boiler", 21.25f, -60, "2026-12-14 08:00:00", 1.5, 2.5, 3.5, 4.5 };
            Assert.Equal(expected, Values());
        }

        [Fact]
        public void DirtyFlagRebuildsNamespaceFromTagListAndIsClearedAfterAFailedRebuild()
        {
            Start();
            Assert.Equal(14, m_Svr.SLIKTags.Count);
            // Deleting the list makes the first rebuild throw, which is logged before the list is
            // written back.
            File.Delete(TagListPath);
            SetDirtyFlag("1");
            WaitFor(() => File.ReadAllText(LogPath).Contains("GetLatestData() Exception-"));
            // The whitespace-only line is trimmed and skipped, so two tags result and WGR2's tag
            // lands at index 2.
            File.WriteAllLines(TagListPath, new[] { "WGR1.Node.WGRNodeID", " ", "WGR2.Node.WGRReading" });
            SetDirtyFlag("1");
            WaitFor(() => m_Svr.SLIKTags.Count == 2 && "0".Equals(DirtyFlag()));
            Assert.Equal("WGR2.Node.WGRReading", m_Svr.SLIKTags[2].Name);
        }

        [Fact]
        public void GetDataFromOPCTextFileReadsKeyValuePairsAndKeepsFieldsOnEmptyText()
        {
            DeviceData.NodeData nd = new DeviceData.NodeData();
            // Spaces around keys and values are trimmed, Reading parses to decimal, and the
            // trailing key with no value is ignored.
            DeviceData.GetDataFromOPCTextFile("", ref nd, "NodeID,7, RSSI,-60,Unit, mV ,Reading,2.5,Reading4");
            Assert.Equal(7, nd.NodeID);
            Assert.Equal(-60, nd.RSSI);
            Assert.Equal("mV", nd.Units);
            Assert.Equal(2.5m, nd.Reading);
            // Empty text leaves fields set earlier in place, so NodeID stays 7.
            Assert.Equal(7, DeviceData.GetDataFromOPCTextFile("", ref nd, "").NodeID);
        }

        [Fact]
        public void GetDataFromOPCTextFileLogsABadNumberAndKeepsEarlierFields()
        {
            DeviceData.NodeData nd = new DeviceData.NodeData();
            // Parsing stops at the bad RSSI: NodeID before it is kept, BatteryStatus after it
            // stays 0, and the error is logged.
            DeviceData.NodeData result = DeviceData.GetDataFromOPCTextFile("", ref nd, "NodeID,7,RSSI,strong,BatteryStatus,3");
            Assert.Equal(7, result.NodeID);
            Assert.Equal(0, result.BatteryStatus);
            Assert.Contains("GetDataFromOPCTextFile() Exception-", File.ReadAllText(LogPath));
        }

        [Fact]
        public void UnknownColumnIsLoggedAndKeepsItsValue()
        {
            // InitialValue seeds WGRBogus with an empty string, which stays because no column
            // matches it.
            File.WriteAllLines(TagListPath, new[] { "WGR1.Node.WGRBogus", "WGR1.Node.WGRNodeID" });
            File.WriteAllText(DataFile1, "NodeID,1");
            Start();
            WaitFor(() => Values()[1].Equals(1));
            Assert.Equal("", Values()[0]);
            Assert.Contains("TagElement=WGRBogus", File.ReadAllText(LogPath));
        }

        [Fact]
        public void NodeWithoutFileOrNodeIDGetsNoneOfThePreviousNodesValues()
        {
            // WGR has no node number and WGR2 has no data file; both must show defaults, not node
            // 1's values.
            File.WriteAllLines(TagListPath, new[] { "WGR1.Node.WGRNodeID", "WGR1.Node.WGRMACAddress", "WGR.Node.WGRNodeID", "WGR2.Node.WGRNodeID", "WGR2.Node.WGRMACAddress" });
            File.WriteAllText(DataFile1, "NodeID,1,MACAddress,00:11:22:33:44:55");
            Start();
            // NodeID tags start as empty strings, so an int here shows the pass has reached WGR2.
            WaitFor(() => Values()[3] is int);
            Assert.Equal(new object[] { 1, "00:11:22:33:44:55", 0, 0, "" }, Values());
        }
    }
}
