/*
 * Exposes domain lookups to AutoLISP as esri_domain_get, esri_domain_values_get and
 * esri_domain_names, each reading the active document's domain collection. Each function returns a
 * result buffer. Bad arguments, unknown names and thrown exceptions all come back as a Lisp error
 * buffer rather than as an exception.
 */
using System;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Domain
{
    internal static class DomainLspCommands
    {
        #region DomainGetLspCommand

        //get domain definition by name
        [LispFunction("esri_domain_get")]
        public static object DomainGetLspCommand(ResultBuffer argument)
        {
            try
            {
                if (argument == null || argument.GetCount() != 1)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var name = argument.AsArray()[0].Value?.ToString();

                var domain = Active.AfaDoc.DomainCollection.GetDomain(name);

                return domain == null
                    ? new ResultBuffer().AddLispErr(Strings.LispError_NoDomainsFound)
                    : domain.DomainToResultBuffer();
            }
            catch (System.Exception exception)
            {
                return new ResultBuffer().AddLispErr(exception.Message);
            }
        }

        #endregion DomainGetLspCommand

        #region DomainValuesGetLspCommand

        //get list of values for a domain by names
        [LispFunction("esri_domain_values_get")]
        public static object DomainValuesGetLspCommand(ResultBuffer argument)
        {
            try
            {
                if (argument == null || argument.GetCount() != 1)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var name = argument.AsArray()[0].Value?.ToString();

                var domain = Active.AfaDoc.DomainCollection.GetDomain(name);

                return domain == null
                    ? new ResultBuffer().AddLispErr(Strings.LispError_NoDomainsFound)
                    : domain.DomainValuesToResultBuffer();
            }
            catch (System.Exception exception)
            {
                return new ResultBuffer().AddLispErr(exception.Message);
            }
        }

        #endregion DomainValuesGetLspCommand

        #region DomainNamesLspCommand

        //get names all domains
        [LispFunction("esri_domain_names")]
        public static object DomainNamesLspCommand(ResultBuffer argument)
        {
            try
            {
                // Any exception from reaching the active document is caught below and returned as
                // a Lisp error.
                var doc = Active.AfaDoc;

                if (doc.DomainCollection.Domains.Count == 0)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_NoDomainsFound);
                }

                var rb = new ResultBuffer();
                foreach (var domain in doc.DomainCollection.Domains)
                {
                    rb.AddLispString(domain.Handle);
                }

                return rb;
            }
            catch (System.Exception exception)
            {
                return new ResultBuffer().AddLispErr(exception.Message);
            }
        }

        #endregion DomainNamesLspCommand
    }
}
