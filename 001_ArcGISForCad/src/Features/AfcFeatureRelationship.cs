/*
 * Holds a named set of relationships that map each related name to its list of strings; the
 * indexer looks up one entry and returns null when that name is missing.
 */
using System.Collections.Generic;

namespace ArcGISForCad.Features
{
    public class AfcFeatureRelationship : IFeatureAttachment
    {
        public AfcFeatureRelationship(string relationshipName, Dictionary<string, List<string>> relationships)
        {
            RelationshipName = relationshipName;
            Relationships = relationships;
        }

        public string RelationshipName { get;  }

        public Dictionary<string, List<string>> Relationships { get; }

        public IEnumerable<string> Keys { get { return Relationships.Keys; } }

        public List<string> this[string selectedRelationshipName]
        {
            get
            {
                List<string> result;
                // If the lookup fails, TryGetValue leaves result null, so a missing name yields
                // null rather than an exception.
                Relationships.TryGetValue(selectedRelationshipName, out result);
                return result;
            }
        }
    }
}
