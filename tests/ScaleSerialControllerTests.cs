using ScaleSerialService.Functions;
using System.IO;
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
                "[global]", "FilePath=/tmp/scales", "i21Host=localhost:5021", "TextLength=17", "Line=10",
                "[Line1]", "PortName=/dev/ttyS0", "BaudRate=9600", "DataBit=8", "ShowDateTime=true", "ScaleDevice=7",
                "[Line2]", "PortName=/dev/ttyS1", "LineLimit=true",
            });

            var scaleList = ScaleSerialController.GetScaleEntity(file);

            Assert.Equal(3, scaleList.Count);
            Assert.Equal("[global]", scaleList[0].ServiceName);
            Assert.Equal("localhost:5021", scaleList[0].i21Host);
            Assert.Equal(17, scaleList[0].TextLength);
            Assert.Equal(10, scaleList[0].Line);
            Assert.Equal("[Line1]", scaleList[1].ServiceName);
            Assert.Equal(9600, scaleList[1].BaudRate);
            Assert.Equal(8, scaleList[1].DataBit);
            Assert.Equal(7, scaleList[1].ScaleDevice);
            Assert.True(scaleList[1].ShowDateTime);
            Assert.Null(scaleList[1].LineLimit);
            Assert.Equal("[Line2]", scaleList[2].ServiceName);
            Assert.Equal("/dev/ttyS1", scaleList[2].PortName);
            Assert.True(scaleList[2].LineLimit);
        }
    }
}
