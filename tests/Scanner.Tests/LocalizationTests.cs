using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace Scanner.Tests
{
    public class LocalizationTests
    {
        // Localization.getString reads "Scanner.Properties.Resources" from the Scanner assembly; a key the
        // code asks for and the resources lack comes back null and breaks the text it is part of.
        [Fact]
        public void EveryKeyTheCodeAsksForIsInTheResources()
        {
            var rm = new ResourceManager("Scanner.Properties.Resources", System.Reflection.Assembly.Load("Scanner"));
            string root = Path.Combine(Path.GetDirectoryName(typeof(LocalizationTests).Assembly.Location), "../../../../..");
            var keys = Directory.GetFiles(Path.Combine(root, "Scanner/src"), "*.cs")
                .Concat(Directory.GetFiles(Path.Combine(root, "Alligator/src"), "*.cs"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "getString\\(\"([^\"]*)\"").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.NotEmpty(keys);
            Assert.Empty(keys.Where(k => rm.GetString(k, new CultureInfo("en-US")) == null));
        }
    }
}
