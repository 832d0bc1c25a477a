/*
 * Reads spoken keyword entries from an XML file into a caller's list, finds a running program's
 * main window by a substring of its title, and finds where the first digits sit in a string. The
 * XML reader walks root, then category, then item. For each item it gathers the item's values
 * first and then copies them onto every entry that the item's MainWords added, so values may come
 * before or after the MainWords. The two window-handle methods share one search, and the second
 * tries two title substrings in turn. The enums below are standalone value sets.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Xml;

namespace WebServerWpf_1
{
    //##################################################################################################
    class TwUtilClass
    {
        //-------------------------------------------------------
        public static bool GetKeyWordsFromXML(string XmlFileMitPfad, List<SpeechMainWordClass> SpeechMainWordList)
        {
            /*
            <MessageWords_WinPLC7V5 Xml_Version="1">
                <WS7V5_Message_Category Name="WS7System_Alarme">
                    <WS7V5_MainWord_Item>
                        <LParam>7</LParam>
                        <WParam>100</WParam>
                        <Min>500</Min>
                        <Max>512</Max>
                        <WS7V5_Message>Alarm Zeitstempel-Passende Zeitstempel nicht gefunden</WS7V5_Message>
                        <WS7V5_MainWord>Bedieneralarm</WS7V5_MainWord>
                        <WS7V5_MainWord>Alarm</WS7V5_MainWord>
                        <WS7V5_MainWord>Meldung</WS7V5_MainWord>
                    </WS7V5_MainWord_Item>                
                </WS7V5_Message_Category>
            </MessageWords_WinPLC7V5>
            */
            // If the file is missing, the list is not touched.
            if (System.IO.File.Exists(XmlFileMitPfad) == false)
            {                
                return false;
            }
            
            //-------------------------------------------------------
            XmlDocument XmlDoc = new XmlDocument();
            // Load runs before the try, so a malformed file throws its own XmlException here and
            // is not wrapped with the file path below.
            XmlDoc.Load(XmlFileMitPfad);

            #region StringdefeintionHP1SpeechMessageWords.xml
            // Node names are compared to XmlNode.Name with ordinal equality, so a tag that differs
            // only in case is ignored.
            string NodeName_Root = "MessageWords_WinPLC7V5";
            string NodeName_WS7V5_Message = "WS7V5_Message";
            string NodeName_WS7V5_MainWord = "WS7V5_MainWord";
            string NodeName_WParam = "WParam";
            string NodeName_LParam = "LParam";
            string NodeName_Min = "Min";
            string NodeName_Max = "Max";
            #endregion

            // TryParse sets this to 0 on failure, but a field is only written on success, so text
            // such as "abc" or "-1" leaves that field as it was on the new item object.
            uint RetUintValue = 0;

            try
            {
                // Only a document element named exactly like the root is selected; any other root
                // name adds nothing, and the method still returns true.
                foreach (XmlNode XmlNodeRoot in XmlDoc.SelectNodes(NodeName_Root))  //MessageWords_WinPLC7V5
                {
                    // The category's Name attribute is not read, so entries from all categories
                    // end up in one flat list.
                    foreach (XmlNode XmlNodeCategory in XmlNodeRoot.ChildNodes)
                    {
                        foreach (XmlNode XmlNodeMainWordItem in XmlNodeCategory.ChildNodes)
                        {
                            // Message, LParam, WParam, Min and Max belong to the whole item, in
                            // any order, and go to every entry that its MainWords add.
                            SpeechMainWordClass ItemWerte = new SpeechMainWordClass();
                            // Marks where this item's entries will start. For example, with 5
                            // entries already present and 3 MainWords, entries 5, 6 and 7 are
                            // added and later filled.
                            int ErsterEintragIndex = SpeechMainWordList.Count();
                            foreach (XmlNode XmlNodeItemChild in XmlNodeMainWordItem.ChildNodes)
                            {
                                if (NodeName_WS7V5_MainWord == XmlNodeItemChild.Name)
                                {
                                    // Each MainWord adds its own entry, so one item with three
                                    // MainWords gives three entries.
                                    SpeechMainWordList.Add(new SpeechMainWordClass());
                                    SpeechMainWordList[SpeechMainWordList.Count() - 1].MainWordStr = XmlNodeItemChild.InnerText;
                                }
                                else if (NodeName_WS7V5_Message == XmlNodeItemChild.Name)
                                {
                                    ItemWerte.MessageWordStr = XmlNodeItemChild.InnerText;
                                }
                                else if (NodeName_LParam == XmlNodeItemChild.Name)
                                {
                                    if (uint.TryParse(XmlNodeItemChild.InnerText, out RetUintValue))
                                    {
                                        ItemWerte.LParam = RetUintValue;
                                    }
                                }
                                else if (NodeName_WParam == XmlNodeItemChild.Name)
                                {
                                    if (uint.TryParse(XmlNodeItemChild.InnerText, out RetUintValue))
                                    {
                                        ItemWerte.WParam = RetUintValue;
                                    }
                                }
                                else if (NodeName_Min == XmlNodeItemChild.Name)
                                {
                                    if (uint.TryParse(XmlNodeItemChild.InnerText, out RetUintValue))
                                    {
                                        ItemWerte.BereichMin = RetUintValue;
                                    }
                                }
                                else if (NodeName_Max == XmlNodeItemChild.Name)
                                {                                    
                                    if (uint.TryParse(XmlNodeItemChild.InnerText, out RetUintValue))
                                    {
                                        ItemWerte.BereichMax = RetUintValue;
                                    }
                                }
                            }
                            // If the item has no MainWord, this loop runs zero times and its
                            // values are dropped.
                            for (int Index = ErsterEintragIndex; Index < SpeechMainWordList.Count(); Index++)
                            {
                                SpeechMainWordList[Index].MessageWordStr = ItemWerte.MessageWordStr;
                                SpeechMainWordList[Index].LParam = ItemWerte.LParam;
                                SpeechMainWordList[Index].WParam = ItemWerte.WParam;
                                SpeechMainWordList[Index].BereichMin = ItemWerte.BereichMin;
                                SpeechMainWordList[Index].BereichMax = ItemWerte.BereichMax;
                            }
                        }
                    }
                }
            }

            catch (System.Exception Ex)
            {
                // Only the message is kept, not the inner exception or its type. Entries added
                // before the failure stay in the caller's list.
                throw new System.Exception("Error - " + XmlFileMitPfad + ": " + Ex.Message);
            }

            return true;
        }

        //------------------------------------------------------------------------
        public static void GetApplicationHandle(string ApplicationSubStr, out System.IntPtr Handle) 
        {
            // Stays Zero when no process matches, which is how callers detect a miss.
            Handle = System.IntPtr.Zero;            
            var Processes = System.Diagnostics.Process.GetProcesses();            
            for (int Index = 0; Index < Processes.Length; Index++)
            {
                if (Processes[Index].MainWindowHandle != System.IntPtr.Zero)
                {
                    // Contains is ordinal and case-sensitive, and the first match in GetProcesses
                    // order wins, so with two matching windows the result depends on that order.
                    if (Processes[Index].MainWindowTitle.Contains(ApplicationSubStr))
                    {
                        Handle = Processes[Index].MainWindowHandle;
                        return;
                    }
                }
            }
        }

        //------------------------------------------------------------------------
        public static void GetWinSPSApplicationHandle(out System.IntPtr Handle)
        {
            // The second substring is tried only when the first finds no window.
            GetApplicationHandle("WinSPS-S7", out Handle);
            if (Handle == System.IntPtr.Zero)
            {
                GetApplicationHandle("WinPLC7", out Handle);
            }
        }

        /// <summary>
        /// Returns the character index where the first run of digits starts, or -1 if there is
        /// none. For "Alarm 512" the result is 6. A null Str makes Regex.Match throw
        /// ArgumentNullException.
        /// </summary>
        public static int GetIndexErsteZahlImString(string Str)
        {
            // In .NET, \d also matches non-ASCII Unicode decimal digits.
            System.Text.RegularExpressions.Regex regex
                = new System.Text.RegularExpressions.Regex(@"\d+");
            System.Text.RegularExpressions.Match match = regex.Match(Str);
            if (match.Success == true)
            {
                return match.Index;
            }

            return -1;
        }
    }

    //------------------------------------------------------------------------
    public enum SPEECH_LISTBOX_AKTION
    {
        /// <summary>
        /// Each value is set by hand, so reordering the members does not change their numbers.
        /// </summary>
        Clear = 100,
        Add = 101,        
    }

    //--------------------------------------------------------------------------
    enum TEXTAUSGABE_TYPE
    {
        /// <summary>
        /// Each value is set by hand, starting at 100 like the listbox action enum, so reordering
        /// the members keeps their numbers.
        /// </summary>
        Debug = 100,
        UserMessageBoxMeldung = 101,
        UserListBoxMeldung = 102,
    }
}
