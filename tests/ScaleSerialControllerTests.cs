/*
 * Checks that GetScaleEntity turns a temporary settings file into one entry per header and
 * converts each value to its property's type, nullable ones included.
 */
using ScaleSerialService.Functions;
using System.IO;
using System.Linq;
using Xunit;

namespace ScaleSerialService.Tests
{
    public class ScaleSerialControllerTests
    {
        [Fact]
        public void GetScaleEntityReadsEachSectionWithTypedValues()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[]
            {
                "[global]", "i21Host=localhost:5021", "TextLength=17",
                "[Line1]", "BaudRate=9600", "ShowDateTime=true",
                "[Line2]", "PortName=/dev/ttyS1", "LineLimit=true",
            });

            var scaleList = ScaleSerialController.GetScaleEntity(file);

            // ServiceName keeps the brackets of each header.
            Assert.Equal(new[] { "[global]", "[Line1]", "[Line2]" }, scaleList.Select(s => s.ServiceName));
            Assert.Equal("localhost:5021", scaleList[0].i21Host);
            Assert.Equal(17, scaleList[0].TextLength);
            Assert.Equal(9600, scaleList[1].BaudRate);
            Assert.True(scaleList[1].ShowDateTime);
            // LineLimit is set only under [Line2], so the [Line1] entry keeps null: values never
            // carry over from one section to the next.
            Assert.Null(scaleList[1].LineLimit);
            Assert.Equal("/dev/ttyS1", scaleList[2].PortName);
            Assert.True(scaleList[2].LineLimit);
        }
    }
}
