/*
 * Publishes node readings from per-node text files to the tags of an OPC server on a background
 * thread. StartDataCollection starts a loop that walks the server's tag collection about once a
 * second. For each node-name prefix, UpdateTags reads the node's file once, and GetDataChange
 * writes one parsed field into each tag, using the static nd1 record as scratch space. After each
 * pass, a registry flag can make the loop rebuild the server namespace through
 * CServer.InitNamespace and then clear the flag. StopDataCollection ends the loop and waits for
 * the thread to finish.
 */
using System;
using System.IO;
using NDI.SLIKDA.Interop;
using System.Threading;
using Microsoft.Win32;


namespace WelnoDor
{
    /// <summary>
    /// Summary description for DeviceData.
    /// </summary>
    public class DeviceData
    {

        #region Module Level Variables
        /// <summary>
        /// Source name passed with every log entry that this class writes.
        /// </summary>
        private const string MODULE_NAME = "WelnoDor.DeviceData";
        #endregion

        #region Private Member Variables
        
        /// <summary>
        /// Server whose SLIKTags collection is walked on each pass; it is set only by the
        /// constructor.
        /// </summary>
        private NDI.SLIKDA.Interop.SLIKServer m_Svr;
        private Thread m_DataThread;
        /// <summary>
        /// Loop condition for the collection thread. Only StopDataCollection clears it and nothing
        /// sets it back, so a thread started after a stop exits at once.
        /// </summary>
        private bool m_bRun = true;
        /// <summary>
        /// Scratch record shared by all tags. GetDataChange resets it and refills it for every tag,
        /// so no value carries over from one tag to the next.
        /// </summary>
        private static NodeData nd1;
        /// <summary>
        /// Stays null until StartDataCollection runs; while it is null the loop never rebuilds the
        /// namespace.
        /// </summary>
        private CServer m_Server;
        static Global globalObject = new Global();
        /// <summary>
        /// Folder searched for the per-node files. The file name is appended directly, so the path
        /// needs its trailing backslash.
        /// </summary>
        private static string OPCFilePath = "C:\\Inetpub\\wwwroot\\log\\";
        #endregion
        #region Public Functions
        public DeviceData(NDI.SLIKDA.Interop.SLIKServer Svr)
        {
            m_Svr = Svr;
        }
        
        #region Public Structures
        /// <summary>
        /// Holds one node's parsed fields. Because it is a value type, nd1 is passed by ref so the
        /// parser fills the static field itself.
        /// </summary>
        public struct NodeData
        {
            public int NodeID;
            public decimal Reading;
            public string Units;
            public int BatteryStatus;
            public string Timestamp;
            public decimal Temperature;
            public int RSSI;
            public string FriendlyName;
            public string MACAddress;
            public string IPAddress;
            public double Reading1;
            public double Reading2;
            public double Reading3;
            public double Reading4;
        }
        #endregion
        /// <summary>
        /// Must run before StopDataCollection, because m_DataThread is assigned only here.
        /// </summary>
        public void StartDataCollection(CServer objServer)
        {
            m_Server = objServer;
            // Running threads
            m_DataThread = new Thread(new ThreadStart(GetLatestData));
            // The apartment has to be chosen before Start; SetApartmentState throws once the
            // thread is running.
            m_DataThread.SetApartmentState(ApartmentState.MTA);
            m_DataThread.Start();

        }

        /// <summary>
        /// Blocks the caller until the current pass finishes, which can take up to one tag update
        /// plus the one-second sleep.
        /// </summary>
        public void StopDataCollection()
        {
            m_bRun = false;
            m_DataThread.Join();
        }
        #endregion

        [MTAThread]
        private void GetLatestData()
        {
            try
            {
                Global.logData.Log("GetLatestData()- Enter, Update Tags", MODULE_NAME,TextLogger.clsLog._logLevelType.logUIEvent);
                // Each pass updates the tags first, then sleeps, then checks the rebuild flag, so
                // a rebuild is seen at the end of that pass.
                while (m_bRun)
                {
                    try
                    {
                        UpdateTags(m_Svr.SLIKTags);
                        Thread.Sleep(1000);
                        int i = GetValueFromReg("OPCTagIsDirty");
                        if (m_Server != null && i == 1)
                        {
                            m_Server.InitNamespace();
                            // Writing "0" stores a string value, which the reader still converts
                            // to 0. The result is ignored, so if the write fails the flag stays at
                            // 1 and the namespace is rebuilt again on the next pass.
                            SetValueInReg("OPCTagIsDirty", "0");
                            Global.logData.Log("m_Server.InitNamespace()-successful ", MODULE_NAME, TextLogger.clsLog._logLevelType.logUIEvent);
                        }
                    }
                    catch (System.Exception e)
                    {
                        // A failed registry read or rebuild is logged and the next pass still
                        // runs, so a flag left at 1 is tried again after the next update.
                        Global.logData.Log("GetLatestData() Exception- " + e.Message, MODULE_NAME,TextLogger.clsLog._logLevelType.logError);
                    }
                }
                Global.logData.Log("GetLatestData()- Exit", MODULE_NAME,TextLogger.clsLog._logLevelType.logUIEvent);
            }
            catch (System.Exception e)
            {
                
                // Only a failure outside the passes ends the thread; StopDataCollection still
                // returns because Join finds the thread already finished.
                Global.logData.Log("GetLatestData() Exception- " + e.Message, MODULE_NAME,TextLogger.clsLog._logLevelType.logError);
            }
        }
        /// <summary>
        /// Opens the key read-only on each call. Convert.ToInt32 accepts both an integer value and
        /// a numeric string such as "1"; any other text throws, and that throw reaches the loop's
        /// catch.
        /// </summary>
        private int GetValueFromReg(String strKey)
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Cypress", false);
            // A missing value converts to 0, so no rebuild happens; a missing "Software\Cypress"
            // key makes rk null and the throw is logged by the caller's pass.
            int iKeyValueLast = Convert.ToInt32(rk.GetValue(strKey));
            rk.Close();
            return iKeyValueLast;
        }
        /// <summary>
        /// Returns 1 when the value was written and 0 after a logged failure, for example when the
        /// key is missing or write access is denied.
        /// </summary>
        private int SetValueInReg(String strKey, String value)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\Cypress", true);
                rk.SetValue(strKey, value);
                rk.Close();
                return 1;
            }
            catch (System.Exception e)
            {
                Global.logData.Log("SetValueInReg() Exception- " + e.Message, MODULE_NAME,TextLogger.clsLog._logLevelType.logError);
                return 0;
            }
        }
        /// <summary>
        /// Walks every tag once. Active tags with readable access get a value parsed from their
        /// node's file; all other tags get the library's default value and timestamp.
        /// </summary>
        private void UpdateTags(ISLIKTags Tags)
        {
            string sOPCData="";
            StreamReader fs = null;
            string strFileName = "";
            string[] tagData = { "" };
            string NodeName = "";
            try
            {
                // The tag collection is indexed from 1 to Count inclusive.
                for (int i = 1; i <= Tags.Count; i++)
                {
                    ISLIKTag Tag = Tags[i];
                    NDI.SLIKDA.Interop.SLIKTagAccessPermissions tagAccessRight = Tag.AccessPermissions;
                    // Only tags whose permission equals SLIKDA_Readable exactly take the file
                    // path; any other permission value falls to the else branch.
                    if (Tag.Active && tagAccessRight == NDI.SLIKDA.Interop.SLIKTagAccessPermissions.SLIKDA_Readable)
                    {
                        //Read the File here for every new node data
                        NodeName = NodeName + ";" + Tag.Name;
                        // A file is read only when the node prefix (text before the first '.')
                        // differs from the previous tag's, so tags of one node must sit next to
                        // each other in the collection; interleaved nodes cause one file read per
                        // switch. Each node starts from no text and no file name, so a node
                        // whose file is missing gets cleared values, not the previous node's.
                        if (tagData[0] != Tag.Name.Split('.')[0])
                        {
                            tagData = Tag.Name.Split('.');
                            sOPCData = "";
                            strFileName = "";
                            if (tagData[0] != "")
                            {
                                NodeName = "";
                                // Drops the first three characters of the trimmed prefix, so a
                                // prefix "ABC7" gives NodeID "7" and the file "WGROPCData_7.txt".
                                // A prefix of exactly three characters gives an empty NodeID and
                                // no file name. A shorter prefix makes Substring throw, which ends
                                // the pass.
                                string NodeID = tagData[0].Trim().Substring(3);
                                if (NodeID != "")
                                {
                                    strFileName = "WGROPCData_" + NodeID + ".txt";
                                }
                                // With an empty file name the path is just the folder, which
                                // File.Exists reports as false, so sOPCData stays empty.
                                if (File.Exists(OPCFilePath + strFileName))
                                {
                                    fs = new StreamReader(OPCFilePath + strFileName);
                                    sOPCData = fs.ReadToEnd();
                                    Global.logData.Log("UpdateTags()- FileData-" + sOPCData, MODULE_NAME,TextLogger.clsLog._logLevelType.logUIEvent);
                                    if (fs != null)
                                    {
                                        fs.Close();
                                        fs = null;
                                    }
                                }
                            }
                        }
                        // The node's whole text is passed with each tag, and every tag parses it
                        // again for its own field.
                        GetDataChange(Tag, 192, sOPCData);
                    }
                    else
                    {
                        // Passes the same quality value as the readable branch.
                        Tag.SetVQT(NDI.SLIKDA.Interop.DefaultValues.SetVQT_Value, 192, NDI.SLIKDA.Interop.DefaultValues.SetVQT_Timestamp);
                    }
                }
            }
            catch (System.Exception e)
            {
                // A throw here, including one from GetDataChange outside its own try, skips every
                // remaining tag until the next pass.
                Global.logData.Log("UpdateTags() Exception- " + e.Message, MODULE_NAME,TextLogger.clsLog._logLevelType.logError);
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
        }

        /// <summary>
        /// Parses a flat comma list of alternating names and values. For example,
        /// "NodeID,5,Reading,12.5" sets NodeID to 5 and Reading to 12.5. An element that is not a
        /// known name is skipped, so values are never read as names unless they match one. Empty
        /// text leaves nd unchanged.
        /// </summary>
        public static DeviceData.NodeData GetDataFromOPCTextFile(string sFileName, ref NodeData nd,string OPCData)
        {
            try
            {
                              
                if (OPCData != "")
                {
                    string[] fieldData = OPCData.Split(',');
                    // Stops one element before the end so that fieldData[i + 1] always exists; a
                    // name that comes last has no value and is ignored.
                    for (int i = 0; i < fieldData.Length-1; i++)
                    {

                        string element = fieldData[i].Trim();
                        // Names match only after trimming and with exact case. Numeric values are
                        // converted with the current culture.
                        switch (element)
                        {
                            case "NodeID":     
                                nd.NodeID = Convert.ToInt32(fieldData[i + 1]);
                                break;
                            case "BatteryStatus": 
                                nd.BatteryStatus = Convert.ToInt32(fieldData[i + 1]);
                                break;
                            case "Reading":    
                                nd.Reading = Convert.ToDecimal(fieldData[i + 1]);
                                break;
                            case "Temperature":  
                                nd.Temperature = Convert.ToDecimal(fieldData[i+ 1]);
                                break;
                            case "RSSI":  
                                nd.RSSI = Convert.ToInt32(fieldData[i + 1]);
                                break;
                            case "Unit":   
                                nd.Units=fieldData[i + 1].Trim();
                                break;
                            case "MACAddress":   
                                nd.MACAddress = fieldData[i + 1].Trim();
                                break;
                            case "IPAddress":   
                                nd.IPAddress = fieldData[i + 1].Trim();
                                break;
                            case "FriendlyName":   
                                nd.FriendlyName = fieldData[i + 1].Trim();
                                break;
                            case "Timestamp":
                                nd.Timestamp = fieldData[i + 1].Trim(); 
                                break;
                            case "Reading1":
                                nd.Reading1 = Convert.ToDouble(fieldData[i + 1]); 
                                break;
                            case "Reading2":
                                nd.Reading2 = Convert.ToDouble(fieldData[i + 1]);
                                break;
                            case "Reading3":
                                nd.Reading3 = Convert.ToDouble(fieldData[i + 1]);
                                break;
                            case "Reading4":
                                nd.Reading4 = Convert.ToDouble(fieldData[i + 1]);
                                break;
                        }
                    }

                    
                }

            }
            catch (System.Exception err)
            {
                // A failed conversion stops the parse. Fields set before it keep their parsed
                // values, and later fields keep the values nd already held.
                Global.logData.Log("GetDataFromOPCTextFile() Exception- " + err.Message, MODULE_NAME,TextLogger.clsLog._logLevelType.logError);
            }
            // nd has already been filled through ref; the returned struct is a copy of it.
            return nd;
        }

        /// <summary>
        /// Requires a tag name of at least three dot-separated parts, and the third part selects
        /// the field. Most columns take the value parsed for that field; an unknown column keeps
        /// the tag's current value. Either way, SetVQT restamps the tag with nQuality.
        /// </summary>
        private static void GetDataChange(ISLIKTag Tag, int nQuality, string OPCFileData)
        {
            object newValue = Tag.Value;
            // Fields that are missing from the file text come out as 0 or empty rather than values
            // from an earlier tag.
            InitNodeData();
            string strFileName = "";
            string NodeName = Tag.Name;
            string[] tagData = NodeName.Split('.');
            if (tagData[0] != "")
            {
                string NodeID = tagData[0].Trim().Substring(3);
                if (NodeID != "")
                {
                    // Used only in the log message of the default case; the text itself arrives in
                    // OPCFileData.
                    strFileName = "WGROPCData_" + NodeID + ".txt";
                }
            }
            
            string tagColumn = "";
            double dblValue = 0;
            string[] TagNmElement = Tag.Name.Split('.');
            // This indexing sits outside the try, so a name with fewer than three parts throws
            // into UpdateTags's catch.
            if (TagNmElement[2] != "")
            {
                tagColumn = TagNmElement[2];
            }
           
            try
            {
                switch (tagColumn)
                {
                    case "WGRNodeID":
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1,OPCFileData);
                       newValue = DeviceData.nd1.NodeID;
                       break;
                    case "WGRBatteryStatus":                    
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1,OPCFileData);
	                   newValue = DeviceData.nd1.BatteryStatus;
                       break;
                    case "WGRReading":
                       // Unboxing requires the tag's current value to be a boxed float. Any other
                       // type throws, the catch logs it, and SetVQT is skipped, so the tag keeps
                       // its old value. The value is then replaced by the parsed decimal converted
                       // to float.
                       float sngValue=(float)newValue;
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1,OPCFileData);
                       sngValue = (float)DeviceData.nd1.Reading;
                       newValue =sngValue ;
                       break;
                    case "WGRUnit":
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1,OPCFileData);
                       newValue = DeviceData.nd1.Units;
                       break;
                    case "WGRMACAddress":
                        DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1,OPCFileData);
                       newValue = DeviceData.nd1.MACAddress;
                       break;

                    case "WGRIPAddress":
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1,OPCFileData);
                       newValue = DeviceData.nd1.IPAddress;
                       break;
                    case "WGRFriendlyName":
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1, OPCFileData);
                       newValue = DeviceData.nd1.FriendlyName;
                       break;
                    case "WGRTemperature":
                       // Reuses sngValue declared in the WGRReading case, because all cases of a
                       // switch share one scope. The same float unboxing rule applies here.
                       sngValue = (float)newValue;
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1, OPCFileData);
                       sngValue = (float)DeviceData.nd1.Temperature;
                       newValue = sngValue;
                       break;
                    case "WGRRSSI":
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1,OPCFileData);
                       newValue = DeviceData.nd1.RSSI;
                       break;
                    case "WGRTimestamp":
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1, OPCFileData);
                       newValue = DeviceData.nd1.Timestamp;
                       break;
                    case "WGRReading1":
                       // Same rule as the float cases, but the tag's current value must be a boxed
                       // double.
                       dblValue = (double)newValue;
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1, OPCFileData);
                       dblValue =DeviceData.nd1.Reading1;
                       newValue = dblValue;
                       break;
                    case "WGRReading2":
                       dblValue = (double)newValue;
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1, OPCFileData);
                       dblValue = DeviceData.nd1.Reading2;
                       newValue = dblValue;
                        break;
                    case "WGRReading3":
                       dblValue = (double)newValue;
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1, OPCFileData);
                       dblValue = DeviceData.nd1.Reading3;
                       newValue = dblValue;
                        break;
                    case "WGRReading4":
                       dblValue = (double)newValue;
                       DeviceData.GetDataFromOPCTextFile(strFileName, ref DeviceData.nd1, OPCFileData);
                       dblValue = DeviceData.nd1.Reading4;
                       newValue = dblValue;
                        break;
                    // Logs the unknown column but still falls through to SetVQT with the unchanged
                    // tag value.
                    default:
                        Global.logData.Log("No data found because, OPCFileName=" + strFileName + "TagElement=" + tagColumn, MODULE_NAME,TextLogger.clsLog._logLevelType.logError);
                        break;
                }
                // Sets the value, the quality and the library's default timestamp for the tag in
                // one call.
                Tag.SetVQT(newValue, (short)nQuality, NDI.SLIKDA.Interop.DefaultValues.SetVQT_Timestamp);
            }
            catch (System.Exception err)
            {
                Global.logData.Log("Exception- " + err.Message + ";Reading Tag-" + tagColumn, MODULE_NAME,TextLogger.clsLog._logLevelType.logError);
            }
        }
 
        /// <summary>
        /// Resets every field of nd1 to zero or an empty string before each tag is parsed.
        /// </summary>
        private static void InitNodeData()
        {
            nd1.BatteryStatus = 0;
            nd1.FriendlyName = "";
            nd1.IPAddress = "";
            nd1.MACAddress = "";
            nd1.NodeID = 0;
            nd1.Reading = 0;
            nd1.Reading1 = 0;
            nd1.Reading2 = 0;
            nd1.Reading3 = 0;
            nd1.Reading4 = 0;
            nd1.RSSI = 0;
            nd1.Temperature = 0;
            nd1.Timestamp = "";
            nd1.Units = "";
        }


        
    }
}
