/*
 * Reads the recycle-bin settings from RecycleBinSettings.xml in the application's base directory,
 * not the working directory, on every call; a missing file throws FileNotFoundException and
 * malformed XML throws InvalidOperationException.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using SELLELOR.Data.EnvironmentData.ValueObject;

namespace SELLELOR.Data.EnvironmentData
{
    public class RecycleBinSettings
    {
        private const string SETTINGS_FILE = "RecycleBinSettings.xml";

        public RecycleBinValue GetRecycleBinSettings()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RecycleBinValue));
            using (StreamReader reader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SETTINGS_FILE)))
            {
                return (RecycleBinValue)serializer.Deserialize(reader);
            }
        }
    }
}
