using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

using AFANet;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ArcGISForAutoCADNet
{
    /// <summary>
    /// This class enables calling <c>ArcGISForAutoCAD.API.AfaApi</c> endpoints via reflection.
    /// </summary>
    public static class AFANet
    {
        /// <summary>
        /// The static constructor runs once per AppDomain, before the first member access, so the
        /// loaded-assembly scan happens only once. An add-on loaded after that point is not picked
        /// up, and ApiInitialized stays false.
        /// </summary>
        static AFANet()
        {
            InitializeAssembly();
        }

        /// <summary>
        /// Delete attributes from the input entity.
        /// </summary>
        /// <param name="doc">An instance of the active <see cref="Document"/>.</param>
        /// <param name="objID">Object ID of the entity containing attributes we wish to delete.</param>
        /// <param name="fieldList">A list of field names to delete values from.</param>
        /// <returns>If attribute deletion is successful, returns true; otherwise, false.</returns>
        public static bool EsriAttributesDelete(Document doc, ObjectId objID, IEnumerable<string> fieldList = null)
        {
            // Each public method checks its inputs before reflecting, so a missing add-on or bad
            // argument yields the documented empty or false value without any reflection call.
            if (!ApiInitialized || doc is null || objID.IsNull)
            {
                return false;
            }
            // A null fieldList is passed through unchanged; what null means is left to the
            // endpoint. Unboxing to bool throws if the endpoint returns null.
            return (bool)InvokeApiMethod(AFANetLiterals.EsriAttributesDeleteEndpointName, [doc, objID, fieldList?.ToList()]);
        }

        /// <summary>
        /// Get a dictionary containing field name to value pairs that are attached to the specified entity based on its <paramref name="flName"/>.
        /// </summary>
        /// <param name="doc">An instance of the active <see cref="Document"/>.</param>
        /// <param name="objID">Object ID of the target entity whose attribute values we wish to get.</param>
        /// <param name="flName">Corresponding feature class name in AFA.</param>
        /// <param name="fieldName">Specific field of interest from which to retrieve the corresponding value. If left null, the dictionary contains all field name to value pairs for the specified entity.</param>
        /// <returns>The field name and value map for the specified entity, if the entity is found; otherwise, returns an empty dictionary.</returns>
        public static Dictionary<string, System.IConvertible> EsriAttributesGet(Document doc, ObjectId objID, string flName, string fieldName = null)
        {
            if (!ApiInitialized || doc is null || objID.IsNull || string.IsNullOrWhiteSpace(flName))
            {
                // The collection expression builds a fresh empty Dictionary on each call, so
                // callers may modify the result.
                return [];
            }
            return (Dictionary<string, System.IConvertible>)InvokeApiMethod(AFANetLiterals.EsriAttributesGetEndpointName, [doc, objID, flName, fieldName]);
        }

        /// <summary>
        /// Updates field name to value pair entries from the dictionary to the specified entity's attributes.
        /// </summary>
        /// <param name="doc">An instance of the active <see cref="Document"/>.</param>
        /// <param name="objID">Object ID of the target entity whose attribute values we wish to update.</param>
        /// <param name="flName">Corresponding feature class name in AFA.</param>
        /// <param name="data">The field name and value map we wish to update the target entity's attribute with.</param>
        /// <returns>If attribute update is successful, returns true; otherwise, false.</returns>
        public static bool EsriAttributesSet(Document doc, ObjectId objID, string flName, Dictionary<string, System.IConvertible> data)
        {
            // An empty or null data map is rejected up front, so a set with nothing to write
            // returns false rather than reaching the add-on.
            if (!ApiInitialized || doc is null || objID.IsNull || string.IsNullOrWhiteSpace(flName) || data == null || data.Count < 1)
            {
                return false;
            }
            return (bool)InvokeApiMethod(AFANetLiterals.EsriAttributesSetEndpointName, [doc, objID, flName, data]);
        }

        /// <summary>
        /// Add a new <c>AFA</c> feature link and, if needed, create a new AutoCAD layer which corresponds to the <paramref name="fcName"/> name.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <param name="fcName">Feature class name from AFA Service or SDE Database that will be associated with the layer.</param>
        /// <param name="geomTypeString">"Point", "Line", "Polyline", "MultiPatch". If not specified, "Point" will be used as the default.</param>
        /// <param name="layerFilter">Wild card filter used when creating a new AutoCAD layer for handling all internal feature link entities.</param>
        /// <returns>Returns the corresponding feature class name if the feature link is successfully added; otherwise returns an empty string.</returns>
        public static string EsriDocFeatureLayerAdd(Document doc, string fcName, string geomTypeString = "Point", string layerFilter = "*")
        {
            if (!ApiInitialized || doc is null || string.IsNullOrWhiteSpace(fcName))
            {
                return string.Empty;
            }
            return (string)InvokeApiMethod(AFANetLiterals.EsriDocFeatureLayerAddEndpointName, [doc, fcName, geomTypeString, layerFilter]);
        }

        /// <summary>
        /// Get the query filter for the specified <c>AFA</c> feature link from the active drawing database.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <param name="flName">Unique feature link name in the current drawing database.</param>
        /// <returns>Returns a <see cref="SelectionFilter"/> object instance if successful; otherwise, returns a new <see cref="SelectionFilter"/>.</returns>
        public static SelectionFilter EsriDocFeatureLayerGetQuery(Document doc, string flName)
        {
            if (!ApiInitialized || doc is null || string.IsNullOrWhiteSpace(flName))
            {
                // The fallback is a filter with no values, not null, so callers can use the result
                // without a null check.
                return new SelectionFilter(null);
            }
            return (SelectionFilter)InvokeApiMethod(AFANetLiterals.EsriDocFeatureLayerGetQueryApiEndpointName, [doc, flName]);
        }

        /// <summary>
        /// Set the query filter to the corresponding feature link in the active drawing database. 
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <param name="flName">Unique feature link name in the current drawing database.</param>
        /// <param name="queryFilter">Active drawing database subentity filters that further restrict the scope of entities to be streamed for each query execution.</param>
        /// <returns>Returns <c>True</c> if succssful; otherwize, returns <c>False</c>.</returns>
        public static bool EsriDocFeatureLayerSetQuery(Document doc, string flName, SelectionFilter queryFilter)
        {
            if (!ApiInitialized || doc is null || string.IsNullOrWhiteSpace(flName))
            {
                return false;
            }
            // queryFilter is not guarded; a null filter is forwarded to the endpoint as is.
            return (bool)InvokeApiMethod(AFANetLiterals.EsriDocFeatureLayerSetQueryApiEndpointName, [doc, flName, queryFilter]);
        }

        /// <summary>
        /// Rename the feature link name in the drawing database.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <param name="flName">Unique feature link name in the current drawing database.</param>
        /// <param name="newFlName">Assigns new feature link name in the current drawing database.</param>
        /// <returns>Returns the new feature link name if successful; otherwise returns an empty string.</returns>
        public static string EsriDocFeatureLayerRename(Document doc, string flName, string newFlName)
        {
            if (!ApiInitialized || doc is null || string.IsNullOrWhiteSpace(flName) || string.IsNullOrWhiteSpace(newFlName))
            {
                return string.Empty;
            }
            return (string)InvokeApiMethod(AFANetLiterals.EsriDocFeatureLayerRenameApiEndpointName, [doc, flName, newFlName]);
        }

        /// <summary>
        /// Get the feature link properties.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <param name="flName">Unique feature link name in the current drawing database.</param>
        /// <returns>Returns a dictionary of feature link properties including name, service name, feature class name and geometry type. If the requested feature link is not found, returns an empty dictionary.</returns>
        public static Dictionary<string, string> EsriFeatureLayerGet(Document doc, string flName)
        {
            if (!ApiInitialized || doc is null || string.IsNullOrWhiteSpace(flName))
            {
                return [];
            }
            var arguments = new object[] { doc, flName };
            return (Dictionary<string, string>)InvokeApiMethod(AFANetLiterals.EsriFeatureLayerGetApiEndpointName, arguments);
        }

        /// <summary>
        /// Get all AFA feature link names present in the active document.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <returns>Returns an enumerable of AFA feature link names from the database of an open map document.</returns>
        public static IEnumerable<string> EsriFeatureLayerNames(Document doc)
        {
            if (!ApiInitialized || doc is null)
            {
                return [];
            }
            return GetFeatureLayerNames(AFANetLiterals.EsriFeatureLayerNamesApiEndpointName, doc);
        }

        /// <summary>
        /// Get all AFA feature link names present in the active drawing database.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <returns>Returns an enumerable of feature link names from the active drawing database.</returns>
        public static IEnumerable<string> EsriDocFeatureLayerNames(Document doc)
        {
            if (!ApiInitialized || doc is null) return [];
            return GetFeatureLayerNames(AFANetLiterals.EsriDocFeatureLayerNamesApiEndpointName, doc);
        }

        /// <summary>
        /// Get all AFA feature link names from ArcGIS.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <returns>Returns an enumerable of AFA feature link names from ArcGIS.</returns>
        public static IEnumerable<string> EsriWebFeatureLayerNames(Document doc)
        {
            if (!ApiInitialized || doc is null) return [];
            return GetFeatureLayerNames(AFANetLiterals.EsriWebFeatureLayerNamesApiEndpointName, doc);
        }

        /// <summary>
        /// Select entities from the specified feature link in the current active drawing database.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <param name="flName">Unique feature link name in the current drawing database.</param>
        /// <param name="subtypeName">Subtype value in the feature link of interest.</param>
        /// <param name="selectionSet">When provided, entities from the feature link will be added to this selection set.</param>
        /// <param name="attributeQuery">Feature link value to match when selecting.</param>
        /// <returns>Returns a <see cref="SelectionSet"/> containing entities from the corresponding feature link if successful; otherwise, returns an empty <see cref="SelectionSet"/>.</returns>
        public static SelectionSet EsriFeatureLayerSelect(Document doc, string flName, string subtypeName = null, SelectionSet selectionSet = null, string attributeQuery = null)
        {
            if (!ApiInitialized || doc is null || string.IsNullOrWhiteSpace(flName))
            {
                // An empty selection set built from no object ids stands in for failure. A
                // caller-supplied selectionSet is ignored on this path.
                return SelectionSet.FromObjectIds([]);
            }
            return (SelectionSet)InvokeApiMethod(AFANetLiterals.EsriFeatureLayerSelectApiEndpointName, [doc, flName, subtypeName, selectionSet, attributeQuery]);
        }

        /// <summary>
        /// Select entities from the specified feature link in the current active drawing database.
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <param name="flName">Unique feature link name in the current drawing database.</param>
        /// <param name="criteria">Valid values are valid ArcGIS superscript, coverage, coincident or duplicates.</param>
        /// <param name="subtypeName">Subtype value when selecting.</param>
        /// <returns>Returns a <see cref="SelectionSet"/> containing selected entities from the feature link if successful; otherwise, returns an empty <see cref="SelectionSet"/>.</returns>
        public static SelectionSet EsriFeatureLayerSelectSpecial(Document doc, string flName, string criteria, string subtypeName = null)
        {
            // Both flName and criteria must be non-blank; subtypeName may be null.
            if (!ApiInitialized || doc is null || string.IsNullOrWhiteSpace(flName) || string.IsNullOrWhiteSpace(criteria))
            {
                return SelectionSet.FromObjectIds([]);
            }
            return (SelectionSet)InvokeApiMethod(AFANetLiterals.EsriFeatureLayerSelectSpecialApiEndpointName, [doc, flName, criteria, subtypeName]);
        }

        /// <summary>
        /// Import schema from GeoDatabase
        /// </summary>
        /// <param name="doc">An instance of the active document.</param>
        /// <param name="importPath">Import gdb path</param>
        /// <returns>Returns <c>True</c> if successful; otherwize, returns <c>False</c>.</returns>
        public static async Task<bool> EsriImportSchemaAsync(Document doc, string importPath)
        {
            // This method has no ApiInitialized or argument guard. The try covers a null
            // MethodInfo, a failed cast, an invocation error and a faulted task, and all of them
            // come back as false.
            try
            {
                return await (Task<bool>)InvokeApiMethod(AFANetLiterals.EsriImportSchemaAsync, [doc, importPath]);
            }
            catch
            {
                return false;
            }
        }

        private static void InitializeAssembly()
        {
            try
            {
                ApiInitialized = false;
                // Only assemblies already loaded into the current AppDomain are searched; nothing
                // is loaded from disk. SingleOrDefault throws if two loaded assemblies share the
                // name, and the catch then leaves the API disabled.
                afaAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => string.Equals(assembly.GetName().Name, AFANetLiterals.AfaAssemblyName, System.StringComparison.InvariantCultureIgnoreCase));
                // The Civil variant is tried only when the primary add-on assembly is absent, so
                // the primary one wins if both are loaded.
                if (afaAssembly == null)
                    afaAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => string.Equals(assembly.GetName().Name, AFANetLiterals.AfCivilAssemblyName, System.StringComparison.InvariantCultureIgnoreCase));
                if (afaAssembly != null)
                {
                    // ApiInitialized becomes true only when the named type resolves. Individual
                    // endpoint methods are not checked here, so a missing method shows up later as
                    // a null MethodInfo.
                    afaApiType = afaAssembly.GetType(AFANetLiterals.AfaApiAssemblyTypeName);
                    if (afaApiType != null)
                    {
                        ApiInitialized = true;
                    }
                }
            }
            catch
            {
                // Any failure during discovery leaves every public call on its guarded fallback
                // path instead of throwing from the type initializer.
                ApiInitialized = false;
            }
        }

        private static MethodInfo GetMethodInfo(string methodName)
        {
            // The lookup is by name only, with default binding (public members). If the target
            // type overloads an endpoint name, GetMethod throws AmbiguousMatchException.
            return afaApiType.GetMethod(methodName);
        }

        private static IEnumerable<string> GetFeatureLayerNames(string featureLayerNameEndpoint, Document doc)
        {
            var info = GetMethodInfo(featureLayerNameEndpoint);
            // Static endpoints are invoked with a null target. The result is cast directly, so a
            // null return from the add-on passes through as null rather than an empty enumerable.
            return (IEnumerable<string>)info.Invoke(null, [doc]);
        }

        private static object InvokeApiMethod(string endpointName, object[] parameters)
        {
            var info = GetMethodInfo(endpointName);
            // Exceptions raised inside the endpoint arrive wrapped in TargetInvocationException.
            // Only EsriImportSchemaAsync catches them; every other caller lets them propagate.
            return info.Invoke(null, parameters);
        }

        private static Assembly afaAssembly;
        private static System.Type afaApiType;

        /// <summary>
        /// Indicates whether <c>ArcGISForAutoCAD.API.AfaApi</c> endpoints are available via reflection.
        /// </summary>
        public static bool ApiInitialized;
    }
}
