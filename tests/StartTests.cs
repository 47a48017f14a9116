/*
 * Checks that the assembly holding Entry embeds its window markup as the resource Loader.xaml,
 * with a Window root, each named part of the expected element type and three appearance choices,
 * and that its compiled resources hold assets/icon.png.
 */
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace Welberen.Loader.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowAndIconAreEmbeddedWithEveryNamedPart()
        {
            var assembly = typeof(Entry).Assembly;
            XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation", x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XElement window = XElement.Load(assembly.GetManifestResourceStream("Loader.xaml"));
            // Maps each x:Name to its element's local name; ToDictionary throws if two elements
            // share a name.
            var named = window.Descendants().Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
            string[] parts = { "Border TitleBar", "Image Logo", "Button Minimize", "Button CloseWindow", "Button Primary", "Button Secondary", "Button Author", "Button Company", "TextBlock StageIcon", "TextBlock Status", "TextBlock Detail", "TextBlock CurrentVersion", "TextBlock LatestVersion", "ProgressBar Progress", "ComboBox Appearance" };
            // Each part is the element type then the name; a name that is absent throws
            // KeyNotFoundException and fails the test.
            foreach (string part in parts) Assert.Equal(part.Split(' ')[0], named[part.Split(' ')[1]]);
            Assert.Equal(wpf + "Window", window.Name);
            Assert.Equal(3, window.Descendants(wpf + "ComboBoxItem").Count());
            // WPF compiles resources into the assembly's g resource set, which ResourceManager
            // reads here by path.
            Assert.NotNull(new ResourceManager("Welberen.Loader.g", assembly).GetStream("assets/icon.png"));
        }
    }
}
