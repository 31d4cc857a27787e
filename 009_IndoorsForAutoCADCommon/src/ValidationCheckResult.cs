/*
 * Carries the outcome of a validation run: the error entities found and how many features were
 * processed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace IndoorsForAutoCAD.Common {
    public class ValidationCheckResult  {
        public List<ErrorEntity> ErrorEntities { get; set; }
        public Int64 NumberOfFeaturesProcessed { get; set; }

        /// <summary>
        /// Starts with an empty list and a zero count.
        /// </summary>
        public ValidationCheckResult() {
            ErrorEntities = new List<ErrorEntity>();
            NumberOfFeaturesProcessed = 0;
        }
    }
}
