using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WebServerWpf_1.Tests
{
    public class KeyWordTests
    {
        private static string WriteXml(string Inhalt)
        {
            string Datei = Path.GetTempFileName();
            File.WriteAllText(Datei, Inhalt);
            return Datei;
        }

        [Fact]
        public void GetKeyWordsFromXML_GivesOneEntryPerMainWord_AndValuesToTheNewest()
        {
            string Datei = WriteXml(@"<MessageWords_WinPLC7V5>
  <Kategorie>
    <Item>
      <WS7V5_MainWord>Alarm</WS7V5_MainWord>
      <WS7V5_MainWord>Meldung</WS7V5_MainWord>
      <WS7V5_Message>Alarm_Zeigen</WS7V5_Message>
      <LParam>7</LParam>
      <WParam>100</WParam>
      <Min>500</Min>
      <Max>512</Max>
      <WParam>-1</WParam>
      <Max>nein</Max>
    </Item>
    <Item>
      <LParam>9</LParam>
      <WParam>9</WParam>
      <Min>9</Min>
      <Max>99</Max>
      <WS7V5_MainWord>Baustein</WS7V5_MainWord>
    </Item>
  </Kategorie>
</MessageWords_WinPLC7V5>");
            var Liste = new List<SpeechMainWordClass>();

            Assert.True(TwUtilClass.GetKeyWordsFromXML(Datei, Liste));

            Assert.Equal(3, Liste.Count);
            Assert.Equal("Alarm", Liste[0].MainWordStr);
            Assert.Equal(string.Empty, Liste[0].MessageWordStr);
            Assert.Equal(0u, Liste[0].LParam);
            Assert.Equal("Meldung", Liste[1].MainWordStr);
            Assert.Equal("Alarm_Zeigen", Liste[1].MessageWordStr);
            Assert.Equal(7u, Liste[1].LParam);
            Assert.Equal(100u, Liste[1].WParam);
            Assert.Equal(500u, Liste[1].BereichMin);
            Assert.Equal(512u, Liste[1].BereichMax);
            // Values ahead of the item's first MainWord go nowhere.
            Assert.Equal("Baustein", Liste[2].MainWordStr);
            Assert.Equal(0u, Liste[2].LParam);
            Assert.Equal(0u, Liste[2].WParam);
            Assert.Equal(0u, Liste[2].BereichMin);
            Assert.Equal(0u, Liste[2].BereichMax);
        }

        [Fact]
        public void GetKeyWordsFromXML_OtherRootMissingFileAndMessageFirst()
        {
            var Liste = new List<SpeechMainWordClass> { new SpeechMainWordClass() };

            string Fremd = WriteXml("<AndereWurzel><K><I><WS7V5_MainWord>Alarm</WS7V5_MainWord></I></K></AndereWurzel>");
            Assert.True(TwUtilClass.GetKeyWordsFromXML(Fremd, Liste));
            Assert.Single(Liste);

            Assert.False(TwUtilClass.GetKeyWordsFromXML(Fremd + ".fehlt", Liste));
            Assert.Single(Liste);

            // A Message before any MainWord has no entry to go to.
            string MessageZuerst = WriteXml("<MessageWords_WinPLC7V5><K><I><WS7V5_Message>M</WS7V5_Message></I></K></MessageWords_WinPLC7V5>");
            var Exception = Assert.Throws<Exception>(() => TwUtilClass.GetKeyWordsFromXML(MessageZuerst, new List<SpeechMainWordClass>()));
            Assert.StartsWith("Error - " + MessageZuerst + ": ", Exception.Message);
        }

        [Fact]
        public void GetIndexErsteZahlImString_FindsTheFirstDigits()
        {
            Assert.Equal(8, TwUtilClass.GetIndexErsteZahlImString("Baustein12"));
            Assert.Equal(-1, TwUtilClass.GetIndexErsteZahlImString("Speichern"));
        }

        [Fact]
        public void SpeechMainWordClass_ToString_ShowsTheRangeOnlyWhenMaxIsAboveMin()
        {
            var Eintrag = new SpeechMainWordClass { MainWordStr = "DB", BereichMin = 1, BereichMax = 3 };
            Assert.Equal("DB1 - DB3", Eintrag.ToString());

            Eintrag.BereichMax = 1;
            Assert.Equal("DB", Eintrag.ToString());

            Eintrag.BereichMin = 5;
            Assert.Equal("DB", Eintrag.ToString());
        }

        [Theory]
        [InlineData("MessageWords_DE.xml", "Baustein")]
        [InlineData("MessageWords_EN.xml", "Block")]
        public void ShippedKeyWordLists_HoldTheRangedEntry(string Datei, string MainWord)
        {
            var Liste = new List<SpeechMainWordClass>();

            Assert.True(TwUtilClass.GetKeyWordsFromXML(Path.Combine(AppContext.BaseDirectory, Datei), Liste));

            SpeechMainWordClass Eintrag = Liste.Find(x => x.MainWordStr == MainWord);
            Assert.NotNull(Eintrag);
            Assert.True(Eintrag.BereichMin < Eintrag.BereichMax);
            Assert.True(Eintrag.LParam > 0);
            Assert.NotEqual(string.Empty, Eintrag.MessageWordStr);
        }
    }
}
