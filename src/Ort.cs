/*
 * Drives ONNX Runtime's native C API without a managed wrapper. InitApi loads the library from
 * AiParts.DllPath once, fetches the API function table and creates the shared environment, memory
 * description and allocator. Fn turns a slot of that table into a typed delegate, and Check turns
 * a non-zero returned status into an exception. Run1 keeps one session per model path and runs
 * one-input, one-output models, while Lama keeps its own single session in static fields and feeds
 * two inputs. Both paths hold the same lock for the whole call, so their native calls never
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>Calls ONNX Runtime directly through its C API, loading onnxruntime.dll at run time.</summary>
static class Ort {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryW(string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr h, string name);
    /// <summary>
    /// Reads the pointer stored at position idx of the table at api and wraps it as delegate type
    /// T. The index must match the signature T declares, and api must already be set by InitApi.
    /// </summary>
    static T Fn<T>(int idx) where T : class {
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(api, idx * IntPtr.Size), typeof(T)) as T;
    }
    /// <summary>
    /// A zero status means success. Otherwise the message is copied into a managed string before
    /// the status is released, and then the exception is thrown.
    /// </summary>
    static void Check(IntPtr status) {
        if (status == IntPtr.Zero) return;
        string m = Marshal.PtrToStringAnsi(Fn<GetMsgD>(2)(status));
        Fn<ReleaseD>(93)(status);
        throw new Exception("onnxruntime: " + m);
    }

    public static string DllPath { get { return AiParts.DllPath; } }
    public static string LamaPath { get { return AiParts.LamaPath; } }
    public static bool Available { get { return AiParts.LamaReady; } }

    // Sessions are cached per model path and reused. A lock serialises access to the
    // ONNX Runtime objects, which are not thread-safe.
    class Sess { public IntPtr S; public IntPtr[] In, Out; }
    static readonly Dictionary<string, Sess> sessions = new Dictionary<string, Sess>();
    static readonly object gate = new object();

    /// <summary>
    /// Returns at once when api is already set. Each failure (missing file, failed load, missing
    /// export or unsupported interface version) throws before any later step runs.
    /// </summary>
    static void InitApi() {
        if (api != IntPtr.Zero) return;
        if (!File.Exists(DllPath)) throw new Exception("onnxruntime non e' stato scaricato.");
        IntPtr h = LoadLibraryW(DllPath);
        if (h == IntPtr.Zero) throw new Exception("Impossibile caricare onnxruntime.dll.");
        IntPtr p = GetProcAddress(h, "OrtGetApiBase");
        if (p == IntPtr.Zero) throw new Exception("onnxruntime.dll non e' valido.");
        IntPtr b = ((GetApiBaseD)Marshal.GetDelegateForFunctionPointer(p, typeof(GetApiBaseD)))();
        IntPtr getApi = Marshal.ReadIntPtr(b, 0);                                 // GetApi
        api = ((GetApiD)Marshal.GetDelegateForFunctionPointer(getApi, typeof(GetApiD)))(ApiVersion);
        if (api == IntPtr.Zero) throw new Exception("onnxruntime.dll non supporta la versione richiesta dell'interfaccia.");
        Check(Fn<CreateEnvD>(3)(3, "npe", out env));
        Check(Fn<CreateMemD>(69)(1, 0, out memInfo));
        Check(Fn<GetAllocD>(78)(out alloc));
    }

    public static float[] Run1(string modelPath, float[] input, long[] inShape, int outLength) {
        lock (gate) {
            InitApi();
            Sess s;
            // A session is built only the first time a model path is seen; later calls reuse it
            // together with its cached input and output names.
            if (!sessions.TryGetValue(modelPath, out s)) {
                IntPtr opts, sess;
                Check(Fn<CreateOptsD>(10)(out opts));
                // The options object is released in finally whether session creation succeeds or
                // throws. The first setting passes the processor count clamped to 1..8.
                try {
                    Check(Fn<SetIntD>(24)(opts, Math.Max(1, Math.Min(8, Environment.ProcessorCount))));
                    Check(Fn<SetIntD>(23)(opts, 99));
                    Check(Fn<CreateSessionD>(7)(env, modelPath, opts, out sess));
                }
                finally { Fn<ReleaseD>(100)(opts); }
                UIntPtr ni, no;
                Check(Fn<GetCountD>(30)(sess, out ni));
                Check(Fn<GetCountD>(31)(sess, out no));
                s = new Sess { S = sess, In = new IntPtr[(int)ni], Out = new IntPtr[(int)no] };
                // Names are allocated with the shared allocator and kept with the session, because
                // every Run call passes them as name pointers.
                for (int i = 0; i < (int)ni; i++) Check(Fn<GetNameD>(36)(sess, (UIntPtr)i, alloc, out s.In[i]));
                for (int i = 0; i < (int)no; i++) Check(Fn<GetNameD>(37)(sess, (UIntPtr)i, alloc, out s.Out[i]));
                sessions[modelPath] = s;
            }
            // The managed input is pinned so the tensor can wrap its memory directly. The pin must
            // outlive the Run call and is freed in finally.
            GCHandle gi = GCHandle.Alloc(input, GCHandleType.Pinned);
            IntPtr ti = IntPtr.Zero, to = IntPtr.Zero;
            IntPtr[] outs = new IntPtr[1];
            try {
                // Byte size is the element count times 4, the size of a float.
                Check(Fn<CreateTensorD>(49)(memInfo, gi.AddrOfPinnedObject(), (UIntPtr)(input.Length * 4), inShape,
                    (UIntPtr)inShape.Length, 1, out ti));
                // Only the first input name and the first output name are passed, so exactly one
                // tensor is fed and one is fetched.
                Check(Fn<RunD>(9)(s.S, IntPtr.Zero, s.In, new[] { ti }, (UIntPtr)1, new[] { s.Out[0] }, (UIntPtr)1, outs));
                IntPtr data; Check(Fn<GetDataD>(51)(outs[0], out data));
                var result = new float[outLength];
                // outLength is the caller's count of floats to copy and must not exceed the output
                // tensor's size. The data is copied out before the output value is released in
                // finally.
                Marshal.Copy(data, result, 0, outLength);
                return result;
            }
            finally { gi.Free(); if (ti != IntPtr.Zero) Fn<ReleaseD>(96)(ti); if (outs[0] != IntPtr.Zero) Fn<ReleaseD>(96)(outs[0]); }
        }
    }

    /// <summary>
    /// Keeps a single session in the static fields and does nothing if that model is already
    /// loaded. It checks Available before touching the library.
    /// </summary>
    static void Init(string model) {
        if (session != IntPtr.Zero && loaded == model) return;
        if (!Available) throw new Exception("I file per il riempimento intelligente non sono stati scaricati.");
        InitApi();
        IntPtr opts;
        Check(Fn<CreateOptsD>(10)(out opts));
        try {
            Check(Fn<SetIntD>(24)(opts, Math.Max(1, Math.Min(8, Environment.ProcessorCount))));
            Check(Fn<SetIntD>(23)(opts, 99));
            Check(Fn<CreateSessionD>(7)(env, model, opts, out session));
        }
        finally { Fn<ReleaseD>(100)(opts); }
        UIntPtr ni, no;
        Check(Fn<GetCountD>(30)(session, out ni)); Check(Fn<GetCountD>(31)(session, out no));
        inNames = new IntPtr[(int)ni]; outNames = new IntPtr[(int)no];
        for (int i = 0; i < (int)ni; i++) Check(Fn<GetNameD>(36)(session, (UIntPtr)i, alloc, out inNames[i]));
        for (int i = 0; i < (int)no; i++) Check(Fn<GetNameD>(37)(session, (UIntPtr)i, alloc, out outNames[i]));
        loaded = model;
    }

    /// <summary>Runs LaMa (image 1,3,512,512 in [0..1], mask 1,1,512,512) and returns 1x3x512x512.</summary>
    public static float[] Lama(float[] image, float[] mask) {
        // Init and LamaLocked rely on the caller holding gate, the same lock Run1 uses.
        lock (gate) return LamaLocked(image, mask);
    }

    static float[] LamaLocked(float[] image, float[] mask) {
        Init(LamaPath);
        GCHandle gi = GCHandle.Alloc(image, GCHandleType.Pinned), gm = GCHandle.Alloc(mask, GCHandleType.Pinned);
        IntPtr ti = IntPtr.Zero, tm = IntPtr.Zero; IntPtr[] outs = new IntPtr[1];
        try {
            Check(Fn<CreateTensorD>(49)(memInfo, gi.AddrOfPinnedObject(), (UIntPtr)(image.Length * 4),
                new long[] { 1, 3, 512, 512 }, (UIntPtr)4, 1, out ti));
            Check(Fn<CreateTensorD>(49)(memInfo, gm.AddrOfPinnedObject(), (UIntPtr)(mask.Length * 4),
                new long[] { 1, 1, 512, 512 }, (UIntPtr)4, 1, out tm));
            // The two tensors are ordered to match the session's input names: if the first input
            // is named mask, the mask tensor goes first; otherwise the image goes first.
            IntPtr[] inputs = Marshal.PtrToStringAnsi(inNames[0]) == "mask"
                ? new[] { tm, ti } : new[] { ti, tm };
            Check(Fn<RunD>(9)(session, IntPtr.Zero, inNames, inputs, (UIntPtr)2, new[] { outNames[0] }, (UIntPtr)1, outs));
            IntPtr data; Check(Fn<GetDataD>(51)(outs[0], out data));
            float[] r = new float[3 * 512 * 512];
            Marshal.Copy(data, r, 0, r.Length);
            return r;
        }
        finally {
            gi.Free(); gm.Free();
            if (ti != IntPtr.Zero) Fn<ReleaseD>(96)(ti);
            if (tm != IntPtr.Zero) Fn<ReleaseD>(96)(tm);
            if (outs[0] != IntPtr.Zero) Fn<ReleaseD>(96)(outs[0]);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetApiBaseD();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetApiD(uint v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateEnvD(int level, [MarshalAs(UnmanagedType.LPStr)] string id, out IntPtr env);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateOptsD(out IntPtr o);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateSessionD(IntPtr env, [MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr opts, out IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void ReleaseD(IntPtr o);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr RunD(IntPtr s, IntPtr ro, IntPtr[] inNames, IntPtr[] ins, UIntPtr nIn, IntPtr[] outNames, UIntPtr nOut, IntPtr[] outs);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr SetIntD(IntPtr o, int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateMemD(int a, int m, out IntPtr mi);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateTensorD(IntPtr mi, IntPtr data, UIntPtr bytes, long[] shape, UIntPtr n, int type, out IntPtr val);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetAllocD(out IntPtr a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetCountD(IntPtr s, out UIntPtr n);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetNameD(IntPtr s, UIntPtr i, IntPtr alloc, out IntPtr name);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetDataD(IntPtr v, out IntPtr d);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetMsgD(IntPtr st);
    const int ApiVersion = 17;
    /// <summary>
    /// InitApi sets api, env, memInfo and alloc once, and every session uses them. session,
    /// inNames, outNames and loaded belong to the LaMa path alone.
    /// </summary>
    static IntPtr api, env, session, memInfo, alloc;
    static IntPtr[] inNames, outNames;
    static string loaded;
}
