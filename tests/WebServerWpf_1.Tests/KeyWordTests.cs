/*
 * Checks how TwUtilClass turns a keyword XML file into SpeechMainWordClass entries, finds the
 * first digit in a string, and how an entry prints its range. Each XML test writes its content to
 * a new temp file through WriteXml and passes the path to GetKeyWordsFromXML, which appends to the
 * caller's list and returns a success flag. The last test loads the German and English word lists,
 * which must sit beside the test assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WebServerWpf_1.Tests
{
    public class KeyWordTests
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file with a unique name, so each call gives a
        /// separate file; the files are left on disk afterwards.
        /// </summary>
        private static string WriteXml(string Inhalt)
        {
            string Datei = Path.GetTempFileName();
            File.WriteAllText(Datei, Inhalt);
            return Datei;
        }

        [Fact]
        public void GetKeyWordsFromXML_GivesEachMainWordTheValuesOfItsItem()
        {
            // The second item has the documented layout: values, then Message, then MainWords.
            string Datei = WriteXml(@"<MessageWords_WinPLC7V5>
  <Kategorie>
    <Item>
      <WS7V5_MainWord>Speichern</WS7V5_MainWord>
      <WS7V5_Message>Projekt_Speichern</WS7V5_Message>
      <WParam>3</WParam>
    </Item>
    <Item>
      <LParam>7</LParam>
      <WParam>100</WParam>
      <Min>500</Min>
      <Max>512</Max>
      <WParam>-1</WParam>
      <Max>nein</Max>
      <WS7V5_Message>Alarm_Zeigen</WS7V5_Message>
      <WS7V5_MainWord>Alarm</WS7V5_MainWord>
      <WS7V5_MainWord>Meldung</WS7V5_MainWord>
    </Item>
  </Kategorie>
</MessageWords_WinPLC7V5>");
            var Liste = new List<SpeechMainWordClass>();

            Assert.True(TwUtilClass.GetKeyWordsFromXML(Datei, Liste));

            // One entry per MainWord: the second item has two MainWords, so it yields two entries
            // that share that item's values.
            Assert.Equal(3, Liste.Count);
            Assert.Equal("Speichern", Liste[0].MainWordStr);
            Assert.Equal("Projekt_Speichern", Liste[0].MessageWordStr);
            Assert.Equal(3u, Liste[0].WParam);
            // Values the first item does not set stay at 0.
            Assert.Equal(0u, Liste[0].LParam);
            Assert.Equal(0u, Liste[0].BereichMax);
            Assert.Equal("Alarm", Liste[1].MainWordStr);
            Assert.Equal("Meldung", Liste[2].MainWordStr);
            // Entries 1 and 2 get the item's values even though the MainWords come after them; the
            // first WParam (100) is expected over the later -1, and the first Max (512) over the
            // unparsable nein.
            for (int Index = 1; Index < 3; Index++)
            {
                Assert.Equal("Alarm_Zeigen", Liste[Index].MessageWordStr);
                Assert.Equal(7u, Liste[Index].LParam);
                Assert.Equal(100u, Liste[Index].WParam);
                Assert.Equal(500u, Liste[Index].BereichMin);
                Assert.Equal(512u, Liste[Index].BereichMax);
            }
        }

        [Fact]
        public void GetKeyWordsFromXML_OtherRootMissingFileAndMessageFirst()
        {
            // The list starts with one entry, so the checks can see whether anything is added or
            // removed.
            var Liste = new List<SpeechMainWordClass> { new SpeechMainWordClass() };

            string Fremd = WriteXml("<AndereWurzel><K><I><WS7V5_MainWord>Alarm</WS7V5_MainWord></I></K></AndereWurzel>");
            // A root other than MessageWords_WinPLC7V5 still reports success but adds nothing.
            Assert.True(TwUtilClass.GetKeyWordsFromXML(Fremd, Liste));
            Assert.Single(Liste);

            // A path to a file that does not exist returns false and leaves the list unchanged.
            Assert.False(TwUtilClass.GetKeyWordsFromXML(Fremd + ".fehlt", Liste));
            Assert.Single(Liste);

            // A Message ahead of the item's MainWord, in an empty list.
            string MessageZuerst = WriteXml("<MessageWords_WinPLC7V5><K><I><WS7V5_Message>M</WS7V5_Message><WS7V5_MainWord>W</WS7V5_MainWord></I></K></MessageWords_WinPLC7V5>");
            var Neu = new List<SpeechMainWordClass>();
            Assert.True(TwUtilClass.GetKeyWordsFromXML(MessageZuerst, Neu));
            Assert.Equal("W", Assert.Single(Neu).MainWordStr);
            Assert.Equal("M", Neu[0].MessageWordStr);
        }

        [Fact]
        public void GetIndexErsteZahlImString_FindsTheFirstDigits()
        {
            // The result is a zero-based index: Baustein has eight letters, so the 1 sits at index
            // 8; with no digit the result is -1.
            Assert.Equal(8, TwUtilClass.GetIndexErsteZahlImString("Baustein12"));
            Assert.Equal(-1, TwUtilClass.GetIndexErsteZahlImString("Speichern"));
        }

        [Fact]
        public void SpeechMainWordClass_ToString_ShowsTheRangeOnlyWhenMaxIsAboveMin()
        {
            // With Min 1 below Max 3, the text is the word plus Min, a dash, then the word plus
            // Max.
            var Eintrag = new SpeechMainWordClass { MainWordStr = "DB", BereichMin = 1, BereichMax = 3 };
            Assert.Equal("DB1 - DB3", Eintrag.ToString());

            Eintrag.BereichMax = 1;
            Assert.Equal("DB", Eintrag.ToString());

            // Min above Max gives the same output as equal values: only the word.
            Eintrag.BereichMin = 5;
            Assert.Equal("DB", Eintrag.ToString());
        }

        [Theory]
        [InlineData("MessageWords_DE.xml", "Baustein")]
        [InlineData("MessageWords_EN.xml", "Block")]
        public void ShippedKeyWordLists_HoldTheRangedEntry(string Datei, string MainWord)
        {
            var Liste = new List<SpeechMainWordClass>();

            // AppContext.BaseDirectory is the folder of the running test assembly, so the shipped
            // XML files are looked up there.
            Assert.True(TwUtilClass.GetKeyWordsFromXML(Path.Combine(AppContext.BaseDirectory, Datei), Liste));

            SpeechMainWordClass Eintrag = Liste.Find(x => x.MainWordStr == MainWord);
            Assert.NotNull(Eintrag);
            Assert.True(Eintrag.BereichMin < Eintrag.BereichMax);
            Assert.True(Eintrag.LParam > 0);
            Assert.NotEqual(string.Empty, Eintrag.MessageWordStr);
        }
    }
}
