/*
 * Bundles the parameters, web request and response stream of one export map request.
 */
using System.IO;
using System.Net;

namespace ArcGISForCad.Rest.Maps
{
	public class ExportMapRequestState
	{
		public ExportMapParameters Parameters { get; set; }
		public HttpWebRequest Request { get; set; }
		public Stream ResponseStream { get; set; }
	}
}
