/*
 * Exposes coordinate system and datum transformation operations to AutoLISP as functions
 * registered with LispFunction. Each function returns a ResultBuffer, and failures mostly come
 * back as a Lisp error entry; most functions wrap their work in try/catch and turn the exception
 * message into that error. Setting the coordinate system reuses
 * CoordinateSystemCommandClass.AssignCoordinateSystem and then returns the new WKT through
 * CoordSysGet. The datum transformation functions read positional arguments, screen their types
 * with IsInvalidInputType, and refuse to run while the map has web feature layers.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.CoordinateSystemCommands;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Linq;
using LispFunctionAttribute = Autodesk.AutoCAD.Runtime.LispFunctionAttribute;
using ResultBuffer = Autodesk.AutoCAD.DatabaseServices.ResultBuffer;

namespace ArcGISForAutoCAD.CoordinateSystemCommands
{
    /// <summary>
    /// Static and stateless; every function reads the current document and map through Active.
    /// </summary>
    static class CoordinateSystemLspCommands
    {
        /// <summary>
        /// Returns the active WKT as a Lisp string, or an error when it is null or empty. The
        /// arguments are ignored, which is why CoordSysSet can call it with null.
        /// </summary>
        [LispFunction("esri_coordsys_get")]
        public static ResultBuffer CoordSysGet(ResultBuffer arguments)
        {
            try
            {
                string wktString = Active.Wkt;
                return string.IsNullOrEmpty(wktString) ?
                    new ResultBuffer().AddLispErr(Strings.CoordinateSystem_No_WKT_found) :
                    new ResultBuffer().AddLispString(wktString);
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        [LispFunction("esri_coordsys_remove")]
        public static ResultBuffer CoordSysRemove(ResultBuffer arguments)
        {
            var resultBuffer = new ResultBuffer();
            try
            {
                if (string.IsNullOrEmpty(Active.Wkt))
                {
                    return resultBuffer.AddLispErr(Strings.CoordinateSystem_No_WKT_found);
                }

                // This gate uses the document's WktCanChange rather than the map's CanChangeWkt,
                // and it runs only after the empty-WKT check.
                if (!Active.AfaDoc.WktCanChange)
                {
                    return resultBuffer.AddLispErr(Strings.CoordinateSystem_RemoveNotSupported);
                }

                if (Active.Map.RemoveWkt())
                {
                    resultBuffer.AddLispT();
                }
                else
                {
                    // A refused removal comes back as a plain string rather than T or an error
                    // entry, so callers must tell it apart by type.
                    resultBuffer.AddLispString(Strings.CoordinateSystem_RemoveNotSupported);
                }
            }
            catch (System.Exception ex)
            {
                resultBuffer.AddLispErr(ex.Message);
            }

            return resultBuffer;
        }

        /// <summary>
        /// Takes a WKID or file path and returns the new WKT on success. Only the first argument is
        /// read and its value is turned into text, so the integer 4326 and the string "4326" both
        /// take the WKID route.
        /// </summary>
        [LispFunction("esri_coordsys_set")]
        public static object CoordSysSet(ResultBuffer arguments)
        {
            var resultBuffer = new ResultBuffer();

            // First off check if we even allow maps to mass-change WKT
            if (Active.AfaDoc.WktCanChange == false)
            {
                return resultBuffer.AddLispErr(Strings.CoordinateSystem_RemoveNotSupported);
            }

            // The editability check comes first, so a locked map reports RemoveNotSupported even
            // when no argument was given.
            if (arguments == null)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            var input = arguments.GetArgAt(0).Value?.ToString();
            if(CoordinateSystemCommandClass.AssignCoordinateSystem(input, out string errorMsg))
            {
                return CoordSysGet(null);
            }

            return resultBuffer.AddLispErr(errorMsg);
        }

        /// <summary>
        /// Returns every datum transformation of the map inside one Lisp list, each written by
        /// AddSingleDatumTransformation. An empty collection is reported as an error, not as an
        /// empty list.
        /// </summary>
        [LispFunction("esri_coordsys_datumTransformations")]
        public static object ListAllDatumTransformations(ResultBuffer argument)
        {
            var resultBuffer = new ResultBuffer();
            try
            {
                var datumTransformations = Active.Map.DatumTransformationCollection.DatumTransformations;

                if (!datumTransformations.Any())
                {
                    return resultBuffer.AddLispErr(Strings.LispError_NoDatumTransformationsFound);
                }
                else
                {
                    resultBuffer.AddLispListBegin();

                    foreach (var dtfm in datumTransformations)
                    {
                        resultBuffer.AddSingleDatumTransformation(dtfm);
                    }

                    resultBuffer.AddLispListEnd();

                    return resultBuffer;
                }
            }
            catch (System.Exception ex)
            {
                return resultBuffer.AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Expects source and target references, followed by groups of four values: "Direction",
        /// "Forward" or "Reverse", "Step", then the step's WKID. For example, source, target,
        /// "Direction" "Reverse" "Step" 1234 builds a one-step transformation whose direction is
        /// false. Keywords match regardless of case. On success the added transformation is
        /// returned in the same form as the listing.
        /// </summary>
        [LispFunction("esri_coordsys_datumTransformations_set")]
        public static object AddDatumTransformation(ResultBuffer argument)
        {
            var resultBuffer = new ResultBuffer();
            // There is no point parsing when fewer than six arguments arrive, the count of two
            // references plus one full step group.
            if (argument == null || argument.AsArray().Length < 6)
            {
                return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            try
            {
                var sourceReference = argument.GetArgAt(0);
                if(IsInvalidInputType(sourceReference))
                {
                    return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var targetRefrence = argument.GetArgAt(1);
                if (IsInvalidInputType(targetRefrence))
                {
                    return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                if (Active.Map.HasWebFeatureLayers)
                {
                    return resultBuffer.AddLispErr(Strings.DatumTransformations_UnableToModifyWhenWebLayersPresent);
                }

                var stepArgs = argument.AsArray();
                if (stepArgs != null)
                {
                    // Only text and integer values after the first two are kept; any other type is
                    // dropped here, before the count check, not rejected.
                    var steps = stepArgs.Skip(2).Where(x => !IsInvalidInputType(x)).ToList();

                    // For example, ten kept values fail here because 10 % 4 is 2, while eight make
                    // two steps.
                    if (steps.Count < 4 || steps.Count % 4 != 0)
                    {
                        return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
                    }

                    var directions = new System.Collections.Generic.List<bool>();
                    var wkids = new System.Collections.Generic.List<string>();
                    var directionString = new ArcGISForCad.Common.InsensitiveComparisonString("Direction");
                    var stepString = new ArcGISForCad.Common.InsensitiveComparisonString("Step");
                    var forwardString = new ArcGISForCad.Common.InsensitiveComparisonString("Forward");
                    var reverseString = new ArcGISForCad.Common.InsensitiveComparisonString("Reverse");

                    // Each pass reads one whole group: i is advanced three times in the body and
                    // once by the loop, so with i = 0 the group is steps[0..3] and the next pass
                    // starts at 4.
                    for (int i = 0; i < steps.Count; i++)
                    {
                        if (!directionString.Equals(steps[i++].Value))
                        {
                            return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
                        }

                        var value = steps[i++].Value;
                        if (forwardString.Equals(value) || reverseString.Equals(value))
                        {
                            // True means Forward; each entry's index matches its step's WKID in
                            // wkids.
                            directions.Add(forwardString.Equals(value));
                        }
                        else
                        {
                            return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
                        }

                        if(!stepString.Equals(steps[i++].Value))
                        {
                            return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
                        }

                        // The WKID is passed on as text, so either an integer or a string works
                        // here.
                        wkids.Add(steps[i].Value.ToString());
                    }

                    // A null from TryCreate or a false from AddDatumTransformation both fall
                    // through to the generic error below.
                    var newArgument = AfcDatumTransformation.TryCreate_DatumTransformation(sourceReference.Value.ToString(), targetRefrence.Value.ToString(), wkids, directions);
                    if(newArgument != null)
                    {
                        if (Active.AfaDoc.AddDatumTransformation(newArgument))
                        {
                            return resultBuffer.AddSingleDatumTransformation(newArgument);
                        }
                    }
                }

                return resultBuffer.AddLispErr(Strings.LispError_GenericError);
            }
            catch (System.Exception ex)
            {
                return resultBuffer.AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Removes the transformation identified by its source and target references and returns T
        /// on success. It applies the same argument type and web-feature-layer checks as adding.
        /// </summary>
        [LispFunction("esri_coordsys_datumTransformations_remove")]
        public static object RemoveDatumTransformation(ResultBuffer argument)
        {
            var resultBuffer = new ResultBuffer();
            if (argument == null || argument.AsArray().Length < 2)
            {
                return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            try
            {
                var sourceReference = argument.GetArgAt(0);
                if (IsInvalidInputType(sourceReference))
                {
                    return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var targetRefrence = argument.GetArgAt(1);
                if (IsInvalidInputType(targetRefrence))
                {
                    return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                if (Active.Map.HasWebFeatureLayers)
                {
                    return resultBuffer.AddLispErr(Strings.DatumTransformations_UnableToModifyWhenWebLayersPresent);
                }

                if (Active.AfaDoc.RemoveDatumTransformation(sourceReference.Value.ToString(), targetRefrence.Value.ToString()))
                {
                    return resultBuffer.AddLispT();
                }

                return resultBuffer.AddLispErr(Strings.LispError_GenericError);
            }
            catch (System.Exception ex)
            {
                return resultBuffer.AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Only text, 16-bit and 32-bit integer values count as valid; reals, points, list markers
        /// and nil are all rejected.
        /// </summary>
        private static bool IsInvalidInputType(Autodesk.AutoCAD.DatabaseServices.TypedValue input)
        {
            return input.TypeCode != (int)LispDataType.Text &&
                input.TypeCode != (int)LispDataType.Int16 &&
                input.TypeCode != (int)LispDataType.Int32;
        }

    }
}
