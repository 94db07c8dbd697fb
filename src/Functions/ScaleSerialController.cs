using ScaleSerialService.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ScaleSerialService.Functions
{
    public class ScaleSerialController
    {
        /// <summary>
        /// Reads the settings file: each "[section]" header starts an entry named by the header as
        /// written, and each "Key=Value" line under it sets the property of that name.
        /// </summary>
        public static List<ScaleEntity> GetScaleEntity(string fileName)
        {
            var scaleList = new List<ScaleEntity>();
            foreach (var line in File.ReadAllLines(fileName))
            {
                if (line.Trim().StartsWith("["))
                {
                    scaleList.Add(new ScaleEntity { ServiceName = line });
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0 || scaleList.Count == 0)
                    continue;
                var property = typeof(ScaleEntity).GetProperty(line.Substring(0, split).Trim());
                if (property == null)
                    continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(scaleList[scaleList.Count - 1], Convert.ChangeType(line.Substring(split + 1).Trim(), type, CultureInfo.InvariantCulture));
            }
            return scaleList;
        }
    }
}
