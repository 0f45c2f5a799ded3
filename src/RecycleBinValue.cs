/*
 * Holds the recycle-bin folder path deserialized from the settings file.
 */
namespace SELLELOR.Data.EnvironmentData.ValueObject
{
    public class RecycleBinValue
    {
        public string FolderPath { get; set; }
    }
}
