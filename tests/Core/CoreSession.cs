using System.Globalization;
using System.Runtime.CompilerServices;
using ArcGISForCad.App;

namespace Tests.Core
{
    /// <summary>
    /// A session in the state its constructor leaves it, without running the constructor (its
    /// licence check stops every real start).
    /// </summary>
    internal sealed class CoreSession : AfcSession
    {
        private CoreSession() : base(null) { }

        internal static AfcSession Current
        {
            get
            {
                if (CurrentSession == null)
                {
                    var session = (CoreSession)RuntimeHelpers.GetUninitializedObject(typeof(CoreSession));
                    System.GC.SuppressFinalize(session);
                    session.CurrentCulture = CultureInfo.InvariantCulture;
                    typeof(AfcSession).GetProperty(nameof(CurrentSession)).SetValue(null, session);
                }
                return CurrentSession;
            }
        }
    }
}
