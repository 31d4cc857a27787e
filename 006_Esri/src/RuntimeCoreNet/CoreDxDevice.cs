/*
 * Wraps a native DirectX device for a geo view, along with the separate state handle that comes
 * with it. The constructor gets both handles from one native create call, and the pause,
 * device-check, rendering-mode, pixel-buffer and surface methods pass the state handle to their
 * native entry points. Each wrapper hands the native error-info handle to DxCheckError, which
 * reads and frees it and then calls the static handler. Pause-completed and lock/unlock-surface
 * notifications reach managed receivers through delegates kept in fields, while the receivers
 * themselves are held only by weak references. Destroying the object frees the base handle first
 * and the state handle second.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using RuntimeCoreNet.GeneratedWrappers;

namespace RuntimeCoreNet
{
    [SuppressUnmanagedCodeSecurity]
    internal class CoreDxDevice : CoreDevice
    {
        /// <summary>
        /// Returns two handles at once: the device handle, which becomes the base Handle, and the
        /// state handle that every CoreRT_DxState entry point and the destroy call take.
        /// </summary>
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxDevice_create")]
        private static extern unsafe void CoreRT_DxDevice_create(out IntPtr device, out IntPtr dx_state, IntPtr geoViewHandle, Boolean createWithDepthBuffer, Boolean forceSoftwareRendering, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxDevice_destroy")]
        private static extern unsafe void CoreRT_DxDevice_destroy(IntPtr dx_state, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxState_pause")]
        private static extern unsafe void CoreRT_DxState_pause(IntPtr dx_state, CoreGraphicsHardwareResources resources, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxState_setPauseCompletedCallback")]
        private static extern unsafe void CoreRT_DxState_setPauseCompletedCallback(IntPtr dx_state, PrivateCoreGeoView_PauseCompleted pauseCompleted, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxState_checkDeviceState")]
        private static extern unsafe void CoreRT_DxState_checkDeviceState(IntPtr dx_state, sbyte* isDeviceOk, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxState_getDxRenderingMode")]
        private static extern unsafe void CoreRT_DxState_getDxRenderingMode(IntPtr dx_state, out int dxRenderingMode, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxState_setSoftwarePixelBuffer")]
        private static extern unsafe void CoreRT_DxState_setSoftwarePixelBuffer(IntPtr dx_state, IntPtr pixel_buffer, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxState_getD3DSurface")]
        private static extern unsafe void CoreRT_DxState_getD3DSurface(IntPtr dx_state, out IntPtr outSurfaceInfo, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxState_setLockRequestedCallback")]
        private static extern unsafe void CoreRT_DxState_setLockRequestedCallback(IntPtr dx_state, PrivateCoreGeoView_LockSurfaceRequested lockRequested, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxState_setUnlockRequestedCallback")]
        private static extern unsafe void CoreRT_DxState_setUnlockRequestedCallback(IntPtr dx_state, PrivateCoreGeoView_UnlockSurfaceRequested unlockRequested, IntPtr* outErrorInfo);
        [DllImport(UIInteropDll, EntryPoint = "CoreRT_DxErrorInfo_getInfoAndDestroy")]
        private static extern void CoreRT_DxErrorInfo_getInfoAndDestroy(IntPtr dx_error_info, out CoreInteropString info);

        /// <summary>
        /// Every DllImport in this class binds to this library name, so renaming it changes where
        /// all these entry points are resolved.
        /// </summary>
        private const string UIInteropDll = "RuntimeCoreNet200_5.WPF.dll";

        static CoreDxDevice()
        {
            // Runs before any instance or static member is used, so the handler is already set
            // when the first native error is checked. Because this handler throws, DxCheckError
            // with throwOnFailure raises an ArcGISDirectXException.
            _dxErrorHandler = Esri.ArcGISRuntime.ArcGISDirectXException.HandleDxError;
        }

        /// <summary>
        /// Stays zero until the constructor's create call succeeds, and goes back to zero after
        /// PrivateDestroyHandle. It is separate from the base Handle and is the handle most native
        /// calls here receive.
        /// </summary>
        internal IntPtr DxStateHandle { get; private set; } = IntPtr.Zero;
        /// <summary>
        /// Invoked with a null-conditional call, so if it were null the error would be read and
        /// freed but nothing would be raised.
        /// </summary>
        private static Action<string> _dxErrorHandler;

        /// <summary>
        /// Kept in a field because a delegate marshaled to native code must stay reachable for as
        /// long as native code may call its function pointer. A local delegate could be garbage
        /// collected while still registered.
        /// </summary>
        private PrivateCoreGeoView_LockSurfaceRequested _delegateToReceiveNativeCallForLockSurfaceRequestedCallback;
        private PrivateCoreGeoView_UnlockSurfaceRequested _delegateToReceiveNativeCallForUnlockSurfaceRequestedCallback;
        /// <summary>
        /// The weak reference means registering a receiver does not keep it alive. Once the
        /// receiver is collected, the native callbacks return without doing anything.
        /// </summary>
        private WeakReference<ICoreCallback_GeoView_LockSurface> _weakRefToInterfaceFromSetLockSurfaceRequestCallback;
        private PrivateCoreGeoView_PauseCompleted _delegateToReceiveNativeCallForPauseCompletedCallback;
        private WeakReference<ICoreCallback_GeoView_PauseCompleted> _weakRefToInterfaceFromPauseCompletedCallback;

        /// <summary>
        /// A zero handle means the native call succeeded and nothing is reported. Otherwise the
        /// native error is read and freed, and passed to the handler, which throws, only when
        /// throwOnFailure is set.
        /// </summary>
        internal static void DxCheckError(IntPtr errorInfoHandle, Boolean throwOnFailure = true)
        {
            // A zero error handle is how every native call here signals success.
            if (errorInfoHandle == IntPtr.Zero)
            {
                return;
            }

            var messageStr = new CoreInteropString();
            {
                const string trace_CoreRT_DxErrorInfo_getInfoAndDestroy = "CoreRT_DxErrorInfo_getInfoAndDestroy";
                var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxErrorInfo_getInfoAndDestroy, errorInfoHandle);
                // This call frees the native error object. The parameter is zeroed right after so
                // the freed handle is not used again in this method.
                CoreRT_DxErrorInfo_getInfoAndDestroy(errorInfoHandle, out messageStr);
                InteropTrace.Log.HandleDestroyed(trace_nativeCallBegin, errorInfoHandle);
                errorInfoHandle = IntPtr.Zero; // This parameter is destroyed at the end of the interop method.
            }

            // The message is read and the handle freed even when throwOnFailure is false. Callers
            // that ignore errors therefore still release the native error info.
            var message = Interop.ConvertString(messageStr);
            if (throwOnFailure)
                _dxErrorHandler?.Invoke(message ?? "Unknown DirectX Error");
        }

        /// <summary>
        /// The base is built with a zero handle, and SetHandle runs only after DxCheckError passes.
        /// If creation fails, the exception leaves both Handle and DxStateHandle at zero.
        /// </summary>
        public unsafe CoreDxDevice(CoreGeoView coreGeoView, Boolean forceSoftwareRendering = false):base(IntPtr.Zero)
        {
            IntPtr dxStateHandle;
            IntPtr handle;
            IntPtr error;
            // The type test decides the depth-buffer flag. A CoreMapView is created without a
            // depth buffer, and any other CoreGeoView is created with one.
            var isMapView = coreGeoView is CoreMapView;
            
            {
                const string trace_CoreRT_DxDevice_create = "CoreRT_DxDevice_create";
                // Handle is still zero here, so the trace records the call against a zero handle.
                var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxDevice_create, Handle);
                // The third argument is the negated map-view test. For example, a map view passes
                // false for createWithDepthBuffer.
                CoreRT_DxDevice_create(out handle, out dxStateHandle, coreGeoView.Handle, !isMapView, forceSoftwareRendering, &error);
                InteropTrace.Log.HandleReceived(trace_nativeCallBegin, "CoreDxDevice", handle);
                InteropTrace.Log.HandleReceived(trace_nativeCallBegin, "CoreDxState", dxStateHandle);
                InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, handle, error);
                DxCheckError(error);
            }
            SetHandle(handle);
            DxStateHandle = dxStateHandle;
        }

        /// <summary>
        /// Destroys the base device handle first, then the state handle, and both calls report into
        /// the same caller-supplied error slot. Zeroing DxStateHandle afterwards makes a repeated
        /// call skip the native destroy.
        /// </summary>
        protected override unsafe void PrivateDestroyHandle(IntPtr* errorInfoHandle)
        {
            base.PrivateDestroyHandle(errorInfoHandle);
            if (DxStateHandle != IntPtr.Zero)
            {
                const string trace_CoreRT_DxDevice_destroy = "CoreRT_DxDevice_destroy";
                var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxDevice_destroy, DxStateHandle);
                CoreRT_DxDevice_destroy(DxStateHandle, errorInfoHandle);
                InteropTrace.Log.HandleDestroyed(trace_nativeCallBegin, DxStateHandle);
            }
            DxStateHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Passing null to both setters only detaches the current receivers. Both setters return
        /// early once IsDisposed is true.
        /// </summary>
        protected override void DisposeCallbacks()
        {
            base.DisposeCallbacks();
            // CoreDxDevice Callbacks

            SetPauseCompletedCallback(null);
            SetLockSurfaceCallbacks(null);
        }

        /// <summary>
        /// Forwards the resources value unchanged to the native pause on the state handle, and
        /// throws if native code reports an error.
        /// </summary>
        public unsafe void Pause(CoreGraphicsHardwareResources resources)
        {
            IntPtr error;
                const string trace_CoreRT_DxState_pause = "CoreRT_DxState_pause";
                var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_pause, DxStateHandle);
                CoreRT_DxState_pause(DxStateHandle, resources, &error);
                 
                InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                DxCheckError(error);
        }

        public unsafe void SetPauseCompletedCallback(ICoreCallback_GeoView_PauseCompleted pauseCompleted)
        {
            // A runtime method can still be called after the handle to the instance is destroyed.
            // We don't want still to set up any callbacks on an invalid instance.
            if (IsDisposed)
                return;

            { // Destroy the callback receiver if it was already set.
                // A receiver is set exactly when this weak reference is non-null, so that check
                // decides whether a native detach is needed.
                if (_weakRefToInterfaceFromPauseCompletedCallback != null)
                {
                        IntPtr error;
                    {
                            const string trace_CoreRT_DxState_setPauseCompletedCallback = "CoreRT_DxState_setPauseCompletedCallback";
                            var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_setPauseCompletedCallback, DxStateHandle);
                            CoreRT_DxState_setPauseCompletedCallback(DxStateHandle, null, &error);
                             
                            InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                            // Detach errors are freed but not thrown. This lets the fields below
                            // be cleared, and a new receiver connected, even when unregistering
                            // fails.
                            DxCheckError(error, throwOnFailure: false);
                    }

                    _weakRefToInterfaceFromPauseCompletedCallback = null;
                    _delegateToReceiveNativeCallForPauseCompletedCallback = null;
                }
            }

            { // Connect new callback receiver.
                // A null argument stops here, so the method clears any existing receiver and
                // connects nothing.
                if (pauseCompleted == null)
                    return;

                // Both fields are assigned before the native registration so the delegate is
                // already rooted when native code receives its pointer. If the registration below
                // throws, these fields keep the new receiver.
                _weakRefToInterfaceFromPauseCompletedCallback = new WeakReference<ICoreCallback_GeoView_PauseCompleted>(pauseCompleted);
                _delegateToReceiveNativeCallForPauseCompletedCallback = OnPrivateCoreGeoView_PauseCompleted;

                    IntPtr error;
                {
                        const string trace_CoreRT_DxState_setPauseCompletedCallback = "CoreRT_DxState_setPauseCompletedCallback";
                        var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_setPauseCompletedCallback, DxStateHandle);
                        CoreRT_DxState_setPauseCompletedCallback(DxStateHandle, this._delegateToReceiveNativeCallForPauseCompletedCallback, &error);
                         
                        InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                        DxCheckError(error);
                }
            }
        }

        /// <summary>
        /// Called from native code. It forwards to the receiver only while one is registered and
        /// its weak target is still alive, and otherwise returns silently.
        /// </summary>
        private void OnPrivateCoreGeoView_PauseCompleted()
        {
            ICoreCallback_GeoView_PauseCompleted callback;
            if (_weakRefToInterfaceFromPauseCompletedCallback == null || !_weakRefToInterfaceFromPauseCompletedCallback.TryGetTarget(out callback))
                return;

            {
                const string trace_GeoView_pauseCompleted = "GeoView_pauseCompleted";
                var trace_callbackBegin = InteropTrace.Log.BeginCallback(trace_GeoView_pauseCompleted, Handle);
                callback.PauseCompleted();
                InteropTrace.Log.EndCallback(trace_callbackBegin);
            }
        }

        /// <summary>
        /// Native code writes a signed byte flag. Any nonzero value means the device is fine, for
        /// example 1 gives true and 0 gives false.
        /// </summary>
        public unsafe Boolean CheckDeviceState()
        {
                        sbyte isDeviceOk;
                        IntPtr error;
            {
                    const string trace_CoreRT_DxState_checkDeviceState = "CoreRT_DxState_checkDeviceState";
                    var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_checkDeviceState, DxStateHandle);
                    CoreRT_DxState_checkDeviceState(DxStateHandle, &isDeviceOk, &error);
                     
                    InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                    DxCheckError(error);
            }
        
            return isDeviceOk != 0;
        }

        /// <summary>
        /// Static so it can accept a null device: in that case a zero state handle is passed to
        /// native code. The result is the raw integer that native code writes, starting from 0.
        /// </summary>
        internal static unsafe int GetDxRenderingMode(CoreDxDevice device)
        {
            var paramConvertToPublic_device = device?.DxStateHandle ?? IntPtr.Zero;
            int dxRenderingMode = 0;

            IntPtr error;
                const string trace_CoreRT_DxState_getDxRenderingMode = "CoreRT_DxState_getDxRenderingMode";
                var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_getDxRenderingMode, paramConvertToPublic_device);
                CoreRT_DxState_getDxRenderingMode(paramConvertToPublic_device, out dxRenderingMode, &error);
                 
                InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                DxCheckError(error);
        
            return dxRenderingMode;
        }

        /// <summary>
        /// The pointer goes to native code as it is. This method neither allocates nor frees the
        /// buffer.
        /// </summary>
        public unsafe void SetSoftwarePixelBuffer(IntPtr pixelBuffer)
        {
            IntPtr error;
                const string trace_CoreRT_DxState_setSoftwarePixelBuffer = "CoreRT_DxState_setSoftwarePixelBuffer";
                var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_setSoftwarePixelBuffer, DxStateHandle);
                CoreRT_DxState_setSoftwarePixelBuffer(DxStateHandle, pixelBuffer, &error);
                 
                InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                DxCheckError(error);
        }

        /// <summary>
        /// Returns the raw pointer native code writes for the surface, with no wrapping or
        /// ownership tracking. The trace logs it as the call's result.
        /// </summary>
        public unsafe IntPtr GetD3DSurfaceHandle()
        {
            IntPtr outSurfaceInfo;
            IntPtr error;
                const string trace_CoreRT_DxState_getD3DSurface = "CoreRT_DxState_getD3DSurface";
                var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_getD3DSurface, DxStateHandle);
                CoreRT_DxState_getD3DSurface(DxStateHandle, out outSurfaceInfo, &error);
                 
                InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, outSurfaceInfo, error);
                DxCheckError(error);
        
            return outSurfaceInfo;
        }

        /// <summary>
        /// One receiver serves two native registrations, lock and unlock, and the delegate for each
        /// is kept in its own field.
        /// </summary>
        public unsafe void SetLockSurfaceCallbacks(ICoreCallback_GeoView_LockSurface lockSurfaceRequested)
        {
            // A runtime method can still be called after the handle to the instance is destroyed.
            // We don't want still to set up any callbacks on an invalid instance.
            if (IsDisposed)
                return;

            { // Destroy the callback receiver if it was already set.
                if (_weakRefToInterfaceFromSetLockSurfaceRequestCallback != null)
                {
                        IntPtr error;
                     {
                            const string trace_CoreRT_DxState_setLockRequestedCallback = "CoreRT_DxState_setLockRequestedCallback";
                            var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_setLockRequestedCallback, DxStateHandle);
                            CoreRT_DxState_setLockRequestedCallback(DxStateHandle, null, &error);
                             
                            InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                            // As with the pause callback, detach errors are not thrown. The unlock
                            // detach below therefore still runs if the lock detach fails.
                            DxCheckError(error, throwOnFailure: false);
                    } 
                    {
                            const string trace_CoreRT_DxState_setUnlockRequestedCallback = "CoreRT_DxState_setUnlockRequestedCallback";
                            var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_setUnlockRequestedCallback, DxStateHandle);
                            CoreRT_DxState_setUnlockRequestedCallback(DxStateHandle, null, &error);
                             
                            InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                            DxCheckError(error, throwOnFailure: false);
                    }

                    // All three fields are cleared together, so the weak reference being null
                    // means neither delegate is registered by this object.
                    _weakRefToInterfaceFromSetLockSurfaceRequestCallback = null;
                    _delegateToReceiveNativeCallForLockSurfaceRequestedCallback = null;
                    _delegateToReceiveNativeCallForUnlockSurfaceRequestedCallback = null;
                }
            }

            { // Connect new callback receiver.
                // A null receiver leaves both native callbacks detached, which is what
                // DisposeCallbacks depends on.
                if (lockSurfaceRequested == null)
                    return;

                // The receiver and both delegates are stored before either native registration, so
                // each function pointer is rooted before native code can use it.
                _weakRefToInterfaceFromSetLockSurfaceRequestCallback = new WeakReference<ICoreCallback_GeoView_LockSurface>(lockSurfaceRequested);
                _delegateToReceiveNativeCallForLockSurfaceRequestedCallback = OnPrivateCoreGeoView_LockSurfaceRequested;
                _delegateToReceiveNativeCallForUnlockSurfaceRequestedCallback = OnPrivateCoreGeoView_UnlockSurfaceRequested;

                    IntPtr error;
                 {
                        const string trace_CoreRT_DxState_setLockRequestedCallback = "CoreRT_DxState_setLockRequestedCallback";
                        var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_setLockRequestedCallback, DxStateHandle);
                        CoreRT_DxState_setLockRequestedCallback(DxStateHandle, this._delegateToReceiveNativeCallForLockSurfaceRequestedCallback, &error);
                         
                        InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                        DxCheckError(error);
                }
                {
                        const string trace_CoreRT_DxState_setUnlockRequestedCallback = "CoreRT_DxState_setUnlockRequestedCallback";
                        var trace_nativeCallBegin = InteropTrace.Log.BeginNativeCall(trace_CoreRT_DxState_setUnlockRequestedCallback, DxStateHandle);
                        CoreRT_DxState_setUnlockRequestedCallback(DxStateHandle, this._delegateToReceiveNativeCallForUnlockSurfaceRequestedCallback, &error);
                         
                        InteropTrace.Log.EndNativeCall(trace_nativeCallBegin, IntPtr.Zero, error);
                        // If the lock registration throws, this unlock registration never runs,
                        // while the fields still hold the new receiver.
                        DxCheckError(error);
                }
            }
        }

        /// <summary>
        /// Forwards the native wasResized flag unchanged to the receiver's LockSurfaceRequested,
        /// after the same registered-and-alive check used for pause completion.
        /// </summary>
        private void OnPrivateCoreGeoView_LockSurfaceRequested(Boolean wasResized)
        {
            ICoreCallback_GeoView_LockSurface callback;
            if (_weakRefToInterfaceFromSetLockSurfaceRequestCallback == null || !_weakRefToInterfaceFromSetLockSurfaceRequestCallback.TryGetTarget(out callback))
                return;

            {
                const string trace_GeoView_lockSurfaceRequested = "GeoView_lockSurfaceRequested";
                var trace_callbackBegin = InteropTrace.Log.BeginCallback(trace_GeoView_lockSurfaceRequested, Handle);
                callback.LockSurfaceRequested(wasResized);
                InteropTrace.Log.EndCallback(trace_callbackBegin);
            }
        }

        /// <summary>
        /// Uses the same weak reference as the lock callback. Clearing or collecting the receiver
        /// therefore silences lock and unlock notifications together.
        /// </summary>
        private void OnPrivateCoreGeoView_UnlockSurfaceRequested(Boolean wasResized)
        {
            ICoreCallback_GeoView_LockSurface callback;
            if (_weakRefToInterfaceFromSetLockSurfaceRequestCallback == null || !_weakRefToInterfaceFromSetLockSurfaceRequestCallback.TryGetTarget(out callback))
                return;

            {
                const string trace_GeoView_unlockSurfaceRequested = "GeoView_unlockSurfaceRequested";
                var trace_callbackBegin = InteropTrace.Log.BeginCallback(trace_GeoView_unlockSurfaceRequested, Handle);
                callback.UnlockSurfaceRequested(wasResized);
                InteropTrace.Log.EndCallback(trace_callbackBegin);
            }
        }
    }
}
