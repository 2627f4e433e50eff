using System;
using System.Collections.Generic;
using Core;
using Xunit;

namespace ComptesAD.Tests
{
    public class CoreTests
    {
        [Fact]
        public void JsonWriterOutputReadsBackIntoADataBag()
        {
            DataBag bag = new DataBag();
            bag["texte"] = "guillemet \" barre \\ <b> é\n";
            bag["entier"] = 42;
            bag["long"] = 5000000000L;
            bag["reel"] = 0.1;
            bag["vrai"] = true;
            bag["rien"] = null;
            bag["liste"] = new List<object> { 1, "deux", false };
            DataBag inner = new DataBag();
            inner["id"] = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
            inner["jour"] = new CalendarDate(2026, 2, 28);
            bag["objet"] = inner;

            string json = Json.Serialize(bag);
            DataBag read = Json.ParseObject(json);

            Assert.Equal(bag.Keys(), read.Keys());
            Assert.Equal("guillemet \" barre \\ <b> é\n", read.GetString("texte"));
            Assert.DoesNotContain("<", json);
            Assert.Equal(42, read["entier"]);
            Assert.Equal(5000000000L, read["long"]);
            Assert.Equal(0.1, read["reel"]);
            Assert.Equal(true, read["vrai"]);
            Assert.True(read.Contains("rien"));
            Assert.Null(read["rien"]);
            Assert.Equal(new object[] { 1, "deux", false }, read.GetList("liste"));
            FieldReader objet = FieldReader.FromValues(read).GetObject("objet");
            Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), objet.GetGuid("id"));
            Assert.Equal(new CalendarDate(2026, 2, 28), objet.GetEnum("jour"));
            Assert.Equal(json, Json.Serialize(read));
        }

        [Theory]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1,]")]
        [InlineData("{\"a\":01}")]
        [InlineData("nullx")]
        [InlineData("  ")]
        public void JsonParserRefusesMalformedText(string text)
        {
            ServiceException error = Assert.Throws<ServiceException>(() => new JsonParser(text).Parse());
            Assert.Equal(400, error.HttpStatus());
        }

        [Fact]
        public void JsonWriterOmitsSensitiveNamesOnlyWhenAsked()
        {
            DataBag bag = new DataBag();
            bag[Resources.Messages.KI()] = "secret";
            bag["nom"] = "x";
            Assert.Contains("secret", Json.Serialize(bag, false));
            Assert.Equal("{\"nom\":\"x\"}", Json.Serialize(bag, true));
        }

        [Fact]
        public void FieldReaderRefusesAWrongTypeWithTheFieldPath()
        {
            FieldReader reader = FieldReader.FromValues(Json.ParseObject("{\"compte\":{\"age\":\"douze\"},\"liste\":[{\"n\":1},{\"n\":true}]}"));

            ServiceException error = Assert.Throws<ServiceException>(() => reader.GetObject("compte").GetInt("age"));
            Assert.Equal(400, error.HttpStatus());
            Assert.Equal(Resources.Messages.kf(), error.ErrorCode());
            Assert.Equal("compte" + Resources.Messages.jW() + "age", error.Details.GetString(Resources.Messages.iJ()));

            error = Assert.Throws<ServiceException>(() => reader.GetItems("liste", item => item.GetInt("n")));
            Assert.Equal("liste" + Resources.Messages.afl() + "1" + Resources.Messages.ZJ() + Resources.Messages.jW() + "n", error.Details.GetString(Resources.Messages.iJ()));
            Assert.Equal(7, reader.GetIntOrDefault("absent", 7));
        }

        [Fact]
        public void CsvFormatterEscapesAndSplitsBackTheSameValues()
        {
            string[] values = { "simple", "point;virgule", "dit \"oui\"", "=SOMME(A1)", "-3", "ligne\nsuivante" };
            string line = CsvFormatter.JoinFields(values);

            Assert.Equal("simple;\"point;virgule\";\"dit \"\"oui\"\"\";'=SOMME(A1);'-3;\"ligne\nsuivante\"", line);
            Assert.Equal(values, CsvFormatter.ParseLine(line));
            Assert.Equal(new[] { "a", "", "b;c" }, CsvFormatter.SplitLine("a;;\"b;c\""));
        }

        [Fact]
        public void CalendarDateParsesAndFormatsOnlyTheIsoDay()
        {
            CalendarDate date = CalendarDate.Parse("2024-02-29");
            Assert.Equal(new CalendarDate(2024, 2, 29), date);
            Assert.Equal("2024-02-29", date.ToString());
            Assert.Equal(1, date.DaysUntil(date.AddDays2(1)));
            Assert.Null(CalendarDate.TryParse("2023-02-29"));
            Assert.Null(CalendarDate.TryParse("2024-2-29"));
            Assert.Null(CalendarDate.TryParse("29/02/2024"));
            Assert.Throws<FormatException>(() => CalendarDate.Parse(null));
        }
    }
}
