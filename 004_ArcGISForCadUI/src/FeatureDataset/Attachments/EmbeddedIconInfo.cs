/*
 * Pairs a file name with an integer icon index.
 */
namespace ArcGISForCad.UI.FeatureDataset.Attachments
{
	internal struct EmbeddedIconInfo
	{
		internal string FileName;
		internal int IconIndex;
	}
}
