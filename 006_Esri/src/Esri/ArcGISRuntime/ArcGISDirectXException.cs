using System;
using System.Runtime.Serialization;

namespace Esri.ArcGISRuntime
{
    /// <summary>
    /// The exception that is thrown when a DirectX graphics error occurs.
    /// </summary>
    [SerializableAttribute()]
    public sealed class ArcGISDirectXException : System.Exception
    {
        /// <summary>
        /// This handler always throws, so DxCheckError never returns normally after a native error
        /// when throwOnFailure is set.
        /// </summary>
        internal static void HandleDxError(string errorMessage)
        {
            throw new ArcGISDirectXException(errorMessage);
        }
        /// <summary>
        /// The constructors are private, so only HandleDxError can create this exception.
        /// </summary>
        private ArcGISDirectXException(string message) : base(message) { }

        ///<summary> Deserializes information about the exception. </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Runtime.Serialization.SerializationInfo.AddValue(System.String,System.Object)", Justification = "This ctor does not require fix for bug NIM047553.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2103:ReviewImperativeSecurity")]
        private ArcGISDirectXException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
