/*
 * Holds one register entry of the data-logging configuration, fills a shared static list of such
 * entries from XML, and writes a "register;value" text file from that list. LoadDataLogFromDoc or
 * the ListDataLog setter has to run before SaveData, because SaveData reads only the shared list.
 * The write popup uses the REGISTER, LENGTH, WRITE, DELAY_NEXT_WRITE and CONDITION of each entry.
 * A register of 4 or less is written from the application version string, and any other register
 * is read through DataTAC.
 */
using System;
using System.Collections.Generic;
using DataTACLib;
using System.Xml;
using System.IO;

namespace QuameVio
{
    public class DataLog
    {
        /// <summary>
        /// These defaults hold for any attribute missing from the XML: register 0, a length of 1,
        /// all flags off, an empty condition (which the write popup treats as always true) and a
        /// delay of 50, which the popup uses as 50 ms between writes.
        /// </summary>
        public DataLog()
        {
            REGISTER = 0;
            LENGTH = 1;
            SAVE = false;
            WRITE = false;
            LOG = false;
            DELAY_NEXT_WRITE = 50;
            CONDITION = "";
        }
        /// <summary>
        /// Rebuilds the shared list from every child element of every "DataLogging" element and
        /// returns true when it finishes. A Num, Length or DelayNextWrite value that is not a
        /// number, or that does not fit its type, throws out of the method and leaves the list
        /// holding only the entries read before it.
        /// </summary>
        public static bool LoadDataLogFromDoc(XmlDocument docConfig)
        {
            XmlNodeList tagArray = docConfig.GetElementsByTagName("DataLogging");
            XmlNode inputNode = null;

            ListDataLog.Clear();
            for (short nCount = 0; nCount < tagArray.Count; nCount++)
            {
                inputNode = tagArray.Item(nCount);

                for (short j = 0; inputNode != null && j < inputNode.ChildNodes.Count; j++)
                {
                    XmlNode nodeChild = inputNode.ChildNodes.Item(j);
                    // Text nodes, comments and elements without attributes give no entry, so a
                    // blank element does not add a default register 0.
                    if (nodeChild == null || nodeChild.Attributes == null || nodeChild.Attributes.Count == 0)
                    {
                        continue;
                    }

                    DataLog datalog = new DataLog();
                    for (short i = 0; nodeChild != null && i < nodeChild.Attributes.Count; i++)
                    {
                        // Unknown attribute names are ignored. Flags become true only for the
                        // exact text "1", so "true" leaves them false. Num and Length must fit a
                        // ushort, so "-1" or "70000" throws.
                        if (nodeChild.Attributes[i].Name == "Num")
                            datalog.REGISTER = Convert.ToUInt16(nodeChild.Attributes[i].Value);
                        else if (nodeChild.Attributes[i].Name == "Length")
                            datalog.LENGTH = Convert.ToUInt16(nodeChild.Attributes[i].Value);
                        else if (nodeChild.Attributes[i].Name == "Save")
                            datalog.SAVE = (nodeChild.Attributes[i].Value == "1");
                        else if (nodeChild.Attributes[i].Name == "Log")
                            datalog.LOG = (nodeChild.Attributes[i].Value == "1");
                        else if (nodeChild.Attributes[i].Name == "Write")
                            datalog.WRITE = (nodeChild.Attributes[i].Value == "1");
                        else if (nodeChild.Attributes[i].Name == "DelayNextWrite")
                            datalog.DELAY_NEXT_WRITE = Convert.ToInt32(nodeChild.Attributes[i].Value);
                        else if (nodeChild.Attributes[i].Name == "Condition")
                            datalog.CONDITION = nodeChild.Attributes[i].Value;
                    }
                    // Entries with the same Num are kept as separate entries.
                    ListDataLog.Add(datalog);

                }
            }
            return true;
        }
        /// <summary>
        /// Replaces sFile with one line per entry, in list order. Returns "" on success or the
        /// exception message on failure, and the writer is closed on both paths.
        /// </summary>
        public static string SaveData(DataTAC dataTAC, string sFile, string sVersionApp)
        {
            StreamWriter strmWriter = null;
            try
            {
                strmWriter = File.CreateText(sFile);

                // Ecrire la liste de registre des données de log
                foreach (DataLog datalog in m_listDataLog)
                {
                    // Registers up to 4 are not read from the board. They take the matching part
                    // of the application version instead: with "2.5.1", register 2 is written as
                    // "2;5", and register 4, having no fourth part, as "4;0" (register 0, an entry
                    // without Num, as "0;0").
                    if (datalog.REGISTER <= 4)
                    {
                        string[] arrayVersionApp = sVersionApp.Split('.');
                        strmWriter.WriteLine("{0};{1}", datalog.REGISTER, datalog.REGISTER > 0 && datalog.REGISTER - 1 < arrayVersionApp.Length ? arrayVersionApp[datalog.REGISTER - 1] : "0");
                    }
                    else
                    {
                        // The value written is whatever GetRegisterValue leaves in nData. The
                        // third argument is true only when LENGTH is 2.
                        int nData = 0;
                        dataTAC.GetRegisterValue(ref nData, datalog.REGISTER, datalog.LENGTH == 2);
                        strmWriter.WriteLine("{0};{1}", datalog.REGISTER, nData);
                    }
                }

                strmWriter.Close();
            }
            catch (Exception ex)
            {
                if (strmWriter != null)
                    strmWriter.Close();
                return ex.Message;
            }
            return "";
        }
        public ushort REGISTER { get; set; }
        public ushort LENGTH { get; set; }
        public bool SAVE { get; set; }
        public bool WRITE { get; set; }
        public bool LOG { get; set; }
        public int DELAY_NEXT_WRITE { get; set; }
        public string CONDITION { get; set; }

        /// <summary>
        /// Every caller shares this list. The setter swaps in another list object, and
        /// LoadDataLogFromDoc then clears whichever list is current.
        /// </summary>
        public static List<DataLog> ListDataLog
        {
            set { m_listDataLog = value; }
            get { return m_listDataLog; }
        }
        static List<DataLog> m_listDataLog = new List<DataLog>();
    }
}
