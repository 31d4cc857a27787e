// Stand-in for the map runtime: the environment, its licence check, its resource strings and the native-wrapper base types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Http;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime
{
    public enum LoadStatus { Loaded, Loading, FailedToLoad, NotLoaded }

    public interface ILoadable
    {
        LoadStatus LoadStatus { get; }
        Exception LoadError { get; }
        Task LoadAsync();
        Task RetryLoadAsync();
    }

    /// <summary>Loads once; a failed load keeps its error and is tried again only by RetryLoadAsync.</summary>
    public abstract class Loadable : ILoadable
    {
        private Task _load;

        public LoadStatus LoadStatus { get; private set; } = LoadStatus.NotLoaded;
        public Exception LoadError { get; private set; }

        public Task LoadAsync() => _load ??= RunLoadAsync();

        public Task RetryLoadAsync()
        {
            if (LoadStatus == LoadStatus.FailedToLoad) _load = null;
            return LoadAsync();
        }

        private async Task RunLoadAsync()
        {
            LoadStatus = LoadStatus.Loading;
            LoadError = null;
            try
            {
                await OnLoadAsync().ConfigureAwait(false);
                LoadStatus = LoadStatus.Loaded;
            }
            catch (Exception e)
            {
                LoadError = e;
                LoadStatus = LoadStatus.FailedToLoad;
                throw;
            }
        }

        protected abstract Task OnLoadAsync();
    }

    /// <summary>JSON requests to a REST service through the runtime's HTTP handler.</summary>
    internal static class Rest
    {
        private static string WithJson(Uri url, string query) =>
            url.AbsoluteUri + (url.Query.Length > 0 ? "&" : "?") + "f=json" + (string.IsNullOrEmpty(query) ? "" : "&" + query);

        internal static async Task<JObject> GetAsync(Uri url, string query = null)
        {
            using var client = new HttpClient(new ArcGISHttpMessageHandler());
            using var response = await client.GetAsync(WithJson(url, query)).ConfigureAwait(false);
            return await ReadAsync(response).ConfigureAwait(false);
        }

        internal static async Task<JObject> PostAsync(Uri url, IEnumerable<KeyValuePair<string, string>> form, HttpContent content = null)
        {
            using var client = new HttpClient(new ArcGISHttpMessageHandler());
            var fields = (form ?? Enumerable.Empty<KeyValuePair<string, string>>()).Where(f => f.Value != null).Append(new KeyValuePair<string, string>("f", "json"));
            using var response = await client.PostAsync(url, content ?? new FormUrlEncodedContent(fields)).ConfigureAwait(false);
            return await ReadAsync(response).ConfigureAwait(false);
        }

        internal static async Task<byte[]> GetBytesAsync(Uri url)
        {
            using var client = new HttpClient(new ArcGISHttpMessageHandler());
            return await client.GetByteArrayAsync(url).ConfigureAwait(false);
        }

        private static async Task<JObject> ReadAsync(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject json;
            try { json = JObject.Parse(text); }
            catch (Exception e) { throw new ArcGISWebException($"Invalid response ({(int)response.StatusCode}).", (int)response.StatusCode, e); }
            if (json["error"] is JObject error)
                throw new ArcGISWebException((string)error["message"], (int?)error["code"] ?? (int)response.StatusCode);
            if (!response.IsSuccessStatusCode)
                throw new ArcGISWebException(response.ReasonPhrase, (int)response.StatusCode);
            return json;
        }

        internal static Uri Child(Uri url, string path) => new Uri(url.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + path);
    }

    public enum LicenseStatus { Invalid, Expired, LoginRequired, Valid }

    public sealed class LicenseResult
    {
        internal LicenseResult(LicenseStatus status) { LicenseStatus = status; }
        public LicenseStatus LicenseStatus { get; }
    }

    public static class ArcGISRuntimeEnvironment
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Only the flag is set here; the runtime's own Initialize also starts its native core.
        /// </summary>
        public static void Initialize() => IsInitialized = true;

        /// <summary>The stand-in holds no licence, so no key it is given is ever valid.</summary>
        public static LicenseResult SetLicense(string licenseKey) =>
            new LicenseResult(string.IsNullOrWhiteSpace(licenseKey) ? LicenseStatus.LoginRequired : LicenseStatus.Invalid);
    }
}

namespace Esri.ArcGISRuntime.Properties
{
    public static class ResourceKeys
    {
        public const string ErrorCannotBeNull = nameof(ErrorCannotBeNull);
        public const string InvalidArgumentTypeTemplate = nameof(InvalidArgumentTypeTemplate);
        public const string CannotConvert = nameof(CannotConvert);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { ResourceKeys.ErrorCannotBeNull, "Value cannot be null." },
            { ResourceKeys.InvalidArgumentTypeTemplate, "The argument must be of type {0}." },
            { ResourceKeys.CannotConvert, "Cannot convert the value." }
        };

        public static string GetString(string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }
}

namespace RuntimeCoreNet.GeneratedWrappers
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CoreInteropString
    {
        public IntPtr Data;
    }

    public enum CoreGraphicsHardwareResources { }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PrivateCoreGeoView_PauseCompleted();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PrivateCoreGeoView_LockSurfaceRequested(bool wasResized);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PrivateCoreGeoView_UnlockSurfaceRequested(bool wasResized);

    public interface ICoreCallback_GeoView_PauseCompleted
    {
        void PauseCompleted();
    }

    public interface ICoreCallback_GeoView_LockSurface
    {
        void LockSurfaceRequested(bool wasResized);
        void UnlockSurfaceRequested(bool wasResized);
    }

    public static class Interop
    {
        public static string ConvertString(CoreInteropString value) =>
            value.Data == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(value.Data);
    }

    /// <summary>Trace of native calls; the stand-in keeps only a running call number.</summary>
    public sealed class InteropTrace
    {
        public static InteropTrace Log { get; } = new InteropTrace();
        private long _calls;

        public long BeginNativeCall(string name, IntPtr handle) => ++_calls;
        public void EndNativeCall(long call, IntPtr handle, IntPtr error) { }
        public void HandleReceived(long call, string typeName, IntPtr handle) { }
        public void HandleDestroyed(long call, IntPtr handle) { }
        public long BeginCallback(string name, IntPtr handle) => ++_calls;
        public void EndCallback(long call) { }
    }

    /// <summary>Owner of a native handle; disposing it drops the callbacks, then the handle.</summary>
    public abstract class CoreDevice : IDisposable
    {
        protected CoreDevice(IntPtr handle) { Handle = handle; }

        public IntPtr Handle { get; private set; }

        public bool IsDisposed { get; private set; }

        protected void SetHandle(IntPtr handle) => Handle = handle;

        protected virtual void DisposeCallbacks() { }

        protected virtual unsafe void PrivateDestroyHandle(IntPtr* errorInfoHandle) => Handle = IntPtr.Zero;

        public unsafe void Dispose()
        {
            if (IsDisposed) return;
            DisposeCallbacks();
            IsDisposed = true;
            IntPtr error = IntPtr.Zero;
            PrivateDestroyHandle(&error);
            GC.SuppressFinalize(this);
        }
    }

    public class CoreGeoView
    {
        public IntPtr Handle { get; protected set; }
    }

    public class CoreMapView : CoreGeoView { }
}
