/*
 * Describes which drawing layers, blocks and attributes hold indoor unit data, along with unit
 * size and gap thresholds, and persists this as JSON inside the drawing. Save serializes the
 * object through ToString with DataContractJsonSerializer and writes the text to an Xrecord under
 * a subdictionary of the named objects dictionary. Load reads that text back and passes it to
 * LoadLayerConfiguration. That method upgrades older schema versions and rescales measurements to
 * the drawing's current insertion units. As a side effect it copies the gap tolerance into
 * Active.DistanceTolerance, which MapPoint equality reads.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IndoorsForAutoCAD.Resources.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;

namespace IndoorsForAutoCAD.Common
{

    [DataContract]
    public class LayerConfiguration
    {
        public static readonly double SelfIntersectionTolerance = 0.0001;
        public static string IndoorsLayerName = "ArcGIS_Indoors_Marks";
        public static Autodesk.AutoCAD.Colors.Color IndoorsLayerColor = Autodesk.AutoCAD.Colors.Color.FromRgb(0, 255, 255);
        /// <summary>
        /// Defaults are in feet. SetDefaults converts them to the drawing's units, scaling area by
        /// the square of the factor.
        /// </summary>
        public static readonly double DefaultMinimumUnitWidth = 3.0;
        public static readonly double DefaultMinimumUnitArea = 9.0;
        public static readonly int LatestSchemaVersion = 5;

        public static readonly int NumDecimalPlaces = 6;
        public static readonly int MaxNumberOfVoronoiVertices = 250;
        public static readonly double DefaultBoundaryGapTolerance = 0.00325;
        public static readonly double MaxBoundaryGapTolerance = 0.032833;
        [DataMember]
        public string UnitBoundaryLayer { get; set; }
        [DataMember]
        public List<string> DetailsLayers { get; set; }
        [DataMember]
        public List<string> LevelsLayers { get; set; }
        [DataMember]
        public string UnitNameLayer { get; set; }
        [DataMember]
        public string UnitUseTypeLayer { get; set; }
        [DataMember]
        public double MinimumUnitWidth { get; set; }
        [DataMember]
        public double MinimumUnitArea { get; set; }
        [DataMember]
        public int Units { get; set; }
        [DataMember]
        public double UnitBoundaryGapTolerance { get; set; }

        /// <summary>
        /// Deserialization does not run this initializer. Stored JSON that lacks the member
        /// therefore reads as 0 and passes through every migration step in LoadLayerConfiguration.
        /// </summary>
        [DataMember]
        public int SchemaVersion = LayerConfiguration.LatestSchemaVersion;

        /// <summary>
        /// True only when a delimiter is set and its index lies in 1..100, so an index of 0 or 101
        /// turns parsing off.
        /// </summary>
        public bool ParseUnitNameText
        {
            get
            {
                return !string.IsNullOrEmpty(this.UnitNameDelimiter) && this.UnitNameDelimiterIndex >= 1 && this.UnitNameDelimiterIndex <= 100;
            }
        }
        [DataMember]
        public string UnitNameDelimiter { get; set; }
        [DataMember]
        public int UnitNameDelimiterIndex { get; set; }
        [DataMember]
        public string UnitNameBlockReference { get; set; }
        [DataMember]
        public string UnitNameBlockAttribute { get; set; }
        [DataMember]
        public string UnitUseTypeBlockReference { get; set; }
        [DataMember]
        public string UnitUseTypeBlockAttribute { get; set; }
        [DataMember]
        public string UnitUseTypeDelimiter { get; set; }
        [DataMember]
        public int UnitUseTypeDelimiterIndex { get; set; }
        [DataMember]
        public string StandardUseTypes { get; set; }

        /// <summary>
        /// Any failure is shown to the user in a message box and is not rethrown.
        /// </summary>
        public void Save()
        {
            try
            {
                SaveConfigurationToNamedObjectDictionary(this.ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Serializes every DataMember to a UTF-8 JSON string. This is the exact text stored in the
        /// drawing.
        /// </summary>
        public override string ToString()
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(LayerConfiguration));
            MemoryStream stream = new MemoryStream();
            ser.WriteObject(stream, this);
            stream.Position = 0;
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Returns null when nothing is stored or when reading or parsing fails. Failures are only
        /// logged.
        /// </summary>
        public static LayerConfiguration Load()
        {
            try
            {
                string config = ReadConfigFromNOD();
                if (!string.IsNullOrEmpty(config))
                    return LoadLayerConfiguration(config);
            }
            catch (Exception ex)
            {
                Logger.Instance?.Info("Error loading configuration from NOD: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Deserializes the JSON, then migrates by schema version. Before 2, a config without
        /// MinimumUnitWidth gets all defaults. Before 3, the gap tolerance is reset to the default
        /// converted from feet. Before 5, the legacy BlockReference and BlockAttribute keys are
        /// copied into the unit name fields. The version is then raised to LatestSchemaVersion, so
        /// saving and reloading does not repeat these steps.
        /// </summary>
        public static LayerConfiguration LoadLayerConfiguration(string json)
        {
            Logger.Instance?.Info("Indoors Configuration load: " + json);

            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                LayerConfiguration configuration = (LayerConfiguration)new DataContractJsonSerializer(typeof(LayerConfiguration)).ReadObject(stream);
                if (configuration.SchemaVersion < LayerConfiguration.LatestSchemaVersion)
                {
                    if (configuration.SchemaVersion < 2 && json.IndexOf("MinimumUnitWidth", StringComparison.InvariantCultureIgnoreCase) < 0)
                    {
                        SetDefaults(configuration);
                    }
                    if (configuration.SchemaVersion < 3)
                    {
                        double conversionFactor = UnitsConverter.GetConversionFactor(UnitsValue.Feet, Active.Database.Insunits);
                        configuration.UnitBoundaryGapTolerance = DefaultBoundaryGapTolerance * conversionFactor;
                    }
                    if (configuration.SchemaVersion < 5)
                    {
                        JObject obj2 = (JObject)JsonConvert.DeserializeObject(json);
                        if (obj2.ContainsKey("BlockReference") && (obj2["BlockReference"] != null))
                        {
                            configuration.UnitNameBlockReference = obj2["BlockReference"].ToString();
                        }
                        if (obj2.ContainsKey("BlockAttribute") && (obj2["BlockAttribute"] != null))
                        {
                            configuration.UnitNameBlockAttribute = obj2["BlockAttribute"].ToString();
                        }
                    }
                    configuration.SchemaVersion = LayerConfiguration.LatestSchemaVersion;
                }

                // Rescales when the stored units differ from the drawing's: lengths by the factor
                // and area by its square. From inches to millimeters the factor is 25.4, so a
                // width of 36 becomes 914.4 and an area of 1296 becomes 836127.36. The gap
                // tolerance is rounded to 4 places, the others to 6.
                if (configuration.Units > 0 && configuration.Units != (int)Active.Database.Insunits)
                {
                    double factor = UnitsConverter.GetConversionFactor(
                        unitFrom: (UnitsValue)configuration.Units,
                        unitTo: Active.Database.Insunits);

                    configuration.MinimumUnitWidth = Math.Round(configuration.MinimumUnitWidth * factor, LayerConfiguration.NumDecimalPlaces);
                    configuration.MinimumUnitArea = Math.Round(configuration.MinimumUnitArea * factor * factor, LayerConfiguration.NumDecimalPlaces);
                    configuration.UnitBoundaryGapTolerance = Math.Round(configuration.UnitBoundaryGapTolerance * factor, 4);
                    configuration.Units = (int)Active.Database.Insunits;
                }

                // Undefined drawing units zero every threshold. If the drawing units are defined
                // but the stored Units is 0, the thresholds get the defaults converted from feet
                // instead.
                if (Active.Database.Insunits == UnitsValue.Undefined)
                {
                    configuration.MinimumUnitWidth = 0;
                    configuration.MinimumUnitArea = 0;
                    configuration.UnitBoundaryGapTolerance = 0;
                }
                else if (configuration.Units == 0 && Active.Database.Insunits != UnitsValue.Undefined)
                {
                    SetDefaults(configuration);
                }

                // Shared state: from here on, MapPoint.Equals compares by planar distance whenever
                // this value is above zero.
                Active.DistanceTolerance = configuration.UnitBoundaryGapTolerance;

                return configuration;
            }
        }

        /// <summary>
        /// For a drawing in inches the factor is 12, so width 3 becomes 36, area 9 becomes 1296 and
        /// gap 0.00325 becomes 0.039.
        /// </summary>
        private static void SetDefaults(LayerConfiguration config)
        {
            var factor = UnitsConverter.GetConversionFactor(
                unitFrom: UnitsValue.Feet,
                unitTo: Active.Database.Insunits);

            config.MinimumUnitWidth = DefaultMinimumUnitWidth * factor;
            config.MinimumUnitArea = DefaultMinimumUnitArea * factor * factor;

            config.UnitBoundaryGapTolerance = DefaultBoundaryGapTolerance * factor;
        }

        /// <summary>
        /// Reads under a document lock, in a transaction with undo recording turned off, so the
        /// read adds nothing to the undo history.
        /// </summary>
        private static string ReadConfigFromNOD()
        {
            string config = null;

            using (Active.Document.LockDocument())
            {
                Active.Document.Database.DisableUndoRecording(true);

                using (Transaction transaction = Active.Document.Database.TransactionManager.StartTransaction())
                {
                    DBDictionary dictionary = (DBDictionary)transaction.GetObject(Active.Document.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (dictionary == null)
                        return null;

                    config = GetConfigurationJSONFromNamedObjectDictionary(dictionary, transaction);

                    transaction.Commit();
                }

                Active.Document.Database.DisableUndoRecording(false);
            }
            return config;
        }

        /// <summary>
        /// Works inside the caller's transaction. Returns the text of the first value in the
        /// indoors subdictionary's Config Xrecord, or null when the subdictionary or entry is
        /// missing or the record is empty.
        /// </summary>
        public static string GetConfigurationJSONFromNamedObjectDictionary(DBDictionary namedObjectDictionary, Transaction transaction)
        {
            DBDictionary dictionary = namedObjectDictionary.Contains("ESRI_INDOORS")
                ? transaction.GetObjectAs<DBDictionary>(namedObjectDictionary.GetAt("ESRI_INDOORS"), OpenMode.ForRead, false)
                : null;

            if (dictionary != null)
            {
                if (!dictionary.Contains("Config"))
                    return null;

                Xrecord xrecord = (Xrecord)transaction.GetObject(dictionary["Config"], OpenMode.ForRead);

                if (xrecord.Data.GetCount() > 0)
                    return xrecord.Data.GetArgAt(0).Value.ToString();
            }

            return null;
        }

        /// <summary>
        /// Replaces a null config with an empty string, then writes it under a document lock with
        /// undo recording off, and marks the document modified after committing. Returns false when
        /// no document is active; otherwise returns CommitIndoorsConfig's result.
        /// </summary>
        private static bool SaveConfigurationToNamedObjectDictionary(string config)
        {
            Document document = Active.Document;
            if (document == null)
                return false;

            //Prevent incorrect data being saved to NOD on rare occasions
            if (config == null)
                config = string.Empty;

            Logger.Instance?.Info("Indoors Configuration save: " + config);

            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    document.Database.DisableUndoRecording(true);
                    var result = CommitIndoorsConfig(config, document.Database, transaction);
                    transaction.Commit();

                    document.Database.DisableUndoRecording(false);

                    MarkAsModified(document);

                    return result;
                }
            }
        }

        /// <summary>
        /// Assigns Useri1 its own value in a separate transaction. The value stays the same, and
        /// this write is what the method relies on to flag the drawing as changed.
        /// </summary>
        private static void MarkAsModified(Document document)
        {
            using (document.LockDocument())
            {
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    int val = document.Database.Useri1;
                    //Write back value
                    document.Database.Useri1 = val;

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Opens the named objects dictionary for write, gets or creates the indoors subdictionary,
        /// and stores a Config Xrecord holding the JSON as a single text value.
        /// </summary>
        private static bool CommitIndoorsConfig(string config, Database database, Transaction transaction)
        {
            DBDictionary dbDictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);

            if (config != null)
            {
                DBDictionary eSRI_INDOORS = CreateDBDictionary(dbDictionary, "ESRI_INDOORS", transaction);
                Xrecord xrecord = new Xrecord()
                {
                    Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, config))
                };

                eSRI_INDOORS.SetAt("Config", xrecord, transaction);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Upgrades the parent to write, then returns the existing entry opened for write unless
        /// eraseExisting is set. Otherwise it adds a new dictionary whose elements are treated as
        /// hard-owned, stored under the same key.
        /// </summary>
        private static DBDictionary CreateDBDictionary(DBDictionary parentDictionary, string key, Transaction transaction, bool eraseExisting = false)
        {
            parentDictionary.UpgradeOpen();

            if (parentDictionary.Contains(key) && !eraseExisting)
                return (DBDictionary)transaction.GetObject(parentDictionary.GetAt(key), OpenMode.ForWrite);

            DBDictionary dbDictionary = new DBDictionary()
            {
                TreatElementsAsHard = true
            };

            parentDictionary.SetAt(key, dbDictionary, transaction);
            return dbDictionary;
        }
    }
}
