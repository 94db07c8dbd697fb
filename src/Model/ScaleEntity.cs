/*
 * Holds one section of the settings file as typed properties. ScaleSerialController.GetScaleEntity
 * fills these by reflection, matching each key exactly (case included) to a property name, so
 * renaming a property changes which key sets it.
 */
namespace ScaleSerialService.Model
{
    /// <summary>
    /// The settings of one section of scale.txt: "[global]" or one scale.
    /// </summary>
    public class ScaleEntity
    {
        /// <summary>
        /// Keeps the header line as written, brackets included, e.g. "[Line1]".
        /// </summary>
        public string ServiceName { get; set; }
        public string DatabaseName { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string HandShake { get; set; }
        public string InterfaceType { get; set; }
        public string Parity { get; set; }
        public string PassWord { get; set; }
        public string PortName { get; set; }
        public string Server { get; set; }
        public string StopBit { get; set; }
        public string UserName { get; set; }
        public string i21Host { get; set; }
        public string CompanyName { get; set; }
        /// <summary>
        /// These nullable values stay null when a section has no such key, while the plain bool and
        /// ints below default to false and 0.
        /// </summary>
        public int? BaudRate { get; set; }
        public int? DataBit { get; set; }
        public int? ScaleDevice { get; set; }
        public bool? LineLimit { get; set; }
        public bool ShowDateTime { get; set; }
        public int TextLength { get; set; }
        public int Line { get; set; }
    }
}
