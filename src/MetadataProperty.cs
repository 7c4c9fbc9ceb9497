using System;

namespace ExchangeBackup
{
    /// <summary>
    /// Outlook item property name and value stored in metadata
    /// </summary>
    [System.Serializable]
    public class MetadataProperty
    {
        /// <summary>
        /// Public fields and the parameterless constructor let the serializer rebuild instances.
        /// </summary>
        public string Name;
        /// <summary>
        /// Value is stored as object, so it must itself be serializable for the metadata file to be
        /// written.
        /// </summary>
        public object Value;
        public MetadataProperty()
        {}

        public MetadataProperty(string propertyName, object propertyValue)
        {
            Name = propertyName;
            Value = propertyValue;
        }
    }
}
