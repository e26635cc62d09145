/*
 * Puts virtual files on the macOS general pasteboard as file promises, so their contents are
 * written only when a paste destination asks for them. TrySetFiles checks the items, groups them
 * by top-level name into roots, and creates one NSFilePromiseProvider per root with a numeric id
 * in its userInfo. It then publishes the roots as the current session under Gate and releases the
 * providers of the session it replaces. A delegate class registered at runtime receives the
 * Objective-C callbacks, maps each provider's id back to a root in the current session, and writes
 * a file or a directory tree under temporary names that are then renamed into place.
 * EnsureNativeClasses must run before any message send, because every class and selector handle
 * stays zero until it does.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace LauncherAvalonia.Platform.Mac;

[SupportedOSPlatform("macos")]
internal static class MacVirtualFileClipboard
{
    private const string Objc = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// BuildRoots rejects a single call with more items than this.
    /// </summary>
    private const int MaxItems = 100000;
    /// <summary>
    /// Looked up with objc_getClass before being created, so the runtime class is registered only
    /// once per process.
    /// </summary>
    private const string DelegateClassName = "LEManagedFilePromiseProviderDelegate";
    private const string FileTypeData = "public.data";
    private const string FileTypeFolder = "public.folder";
    /// <summary>
    /// Domain of the NSError handed to the completion block when a promised write fails.
    /// </summary>
    private const string ErrorDomain = "com.lightexplorer.virtual-file-promise";

    /// <summary>
    /// Guards _current, the one-time creation of the delegate and queue, and the resolution of
    /// class and selector handles.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Only roots in this session can be resolved by callbacks; a provider from a replaced session
    /// finds nothing and its write fails.
    /// </summary>
    private static PromiseSession? _current;
    /// <summary>
    /// Incremented atomically for every root, so ids are not reused across sessions and a stale
    /// provider's id cannot match a newer root.
    /// </summary>
    private static long _nextIdentifier;
    /// <summary>
    /// Created once by EnsureDelegateObject and shared by every provider as its delegate.
    /// </summary>
    private static nint _delegateObject;
    private static nint _operationQueue;

    /// <summary>
    /// Class handles stay zero until EnsureNativeClasses fills them.
    /// </summary>
    private static nint ClassPasteboard;
    private static nint ClassFilePromiseProvider;
    private static nint ClassString;
    private static nint ClassNumber;
    private static nint ClassMutableArray;
    private static nint ClassOperationQueue;
    private static nint ClassError;
    private static nint ClassObject;

    /// <summary>
    /// Selector handles, also filled by EnsureNativeClasses.
    /// </summary>
    private static nint SelectorAlloc;
    private static nint SelectorInit;
    private static nint SelectorNew;
    private static nint SelectorRelease;
    private static nint SelectorGeneralPasteboard;
    private static nint SelectorClearContents;
    private static nint SelectorWriteObjects;
    private static nint SelectorArray;
    private static nint SelectorAddObject;
    private static nint SelectorInitWithFileTypeDelegate;
    private static nint SelectorSetUserInfo;
    private static nint SelectorUserInfo;
    private static nint SelectorNumberWithLongLong;
    private static nint SelectorLongLongValue;
    private static nint SelectorStringWithUtf8;
    private static nint SelectorUtf8String;
    private static nint SelectorPath;
    private static nint SelectorErrorWithDomainCodeUserInfo;
    private static nint SelectorFileNameForType;
    private static nint SelectorOperationQueue;
    private static nint SelectorWritePromise;

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint objc_getProtocol([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint objc_allocateClassPair(
        nint superClass,
        [MarshalAs(UnmanagedType.LPStr)] string name,
        nint extraBytes);

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addProtocol(nint cls, nint protocol);

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addMethod(
        nint cls,
        nint name,
        nint imp,
        [MarshalAs(UnmanagedType.LPStr)] string types);

    [DllImport(Objc, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPStr)] string name);

    /// <summary>
    /// All msg overloads bind objc_msgSend, which has no fixed prototype; each overload fixes the
    /// argument and return types the target method expects.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint msg(nint receiver, nint selector);

    [DllImport(Objc, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint msg(nint receiver, nint selector, nint argument);

    [DllImport(Objc, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint msg(nint receiver, nint selector, nint firstArgument, nint secondArgument);

    /// <summary>
    /// Passes a 64-bit integer argument, used for numberWithLongLong:.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint msgLongArgument(nint receiver, nint selector, long argument);

    /// <summary>
    /// Reads a 64-bit integer result, used for clearContents and longLongValue.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern long msgLong(nint receiver, nint selector);

    /// <summary>
    /// Reads the one-byte BOOL result of writeObjects:.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool msgBool(nint receiver, nint selector, nint argument);

    /// <summary>
    /// Matches errorWithDomain:code:userInfo:, whose code argument is an integer.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint msgError(nint receiver, nint selector, nint domain, long code, nint userInfo);

    /// <summary>
    /// Returns true once the pasteboard accepts the promises. On any failure it returns false with
    /// a message, puts back the previous session if this one was published, and releases this
    /// call's providers.
    /// </summary>
    public static bool TrySetFiles(
        IReadOnlyList<VirtualClipboardItem> items,
        out string? error)
    {
        error = null;
        if (!OperatingSystem.IsMacOS())
        {
            error = "macOS 文件承诺剪贴板只能在 macOS 上使用。";
            return false;
        }

        // These four locals record how far the steps got, so that catch and finally undo only what
        // actually happened.
        PromiseSession? session = null;
        PromiseSession? previous = null;
        var registered = false;
        var transferred = false;
        try
        {
            EnsureNativeClasses();
            var delegateObject = EnsureDelegateObject();
            EnsureOperationQueue();
            // BuildRoots throws on invalid input before any native provider exists for this
            // session.
            session = new PromiseSession(BuildRoots(items));
            foreach (var root in session.Roots)
            {
                // The id must be set before AddRoot, because the session dictionary is keyed on
                // it.
                root.Identifier = Interlocked.Increment(ref _nextIdentifier);
                session.AddRoot(root);
                var provider = CreateProvider(root, delegateObject);
                session.AddProvider(provider);
            }

            // writeObjects: takes one array, so every provider is collected into it.
            var promises = NewMutableArray();
            if (promises == nint.Zero)
                throw new IOException("无法创建 macOS 剪贴板项目数组。");
            foreach (var provider in session.Providers)
                msg(promises, SelectorAddObject, provider);

            var pasteboard = msg(ClassPasteboard, SelectorGeneralPasteboard);
            if (pasteboard == nint.Zero)
                throw new IOException("无法访问 macOS 通用剪贴板。");

            // The session is published before the pasteboard write, so it is already current by
            // the time any callback can look up its roots.
            lock (Gate)
            {
                previous = _current;
                _current = session;
                registered = true;
            }

            // NSPasteboard needs clearContents before writeObjects:; the returned change count is
            // not used.
            msgLong(pasteboard, SelectorClearContents);
            if (!msgBool(pasteboard, SelectorWriteObjects, promises))
                throw new IOException("macOS 通用剪贴板拒绝了文件承诺项目。");

            // Once the session is current it is no longer disposed here; the session it replaced
            // is disposed instead, releasing that session's providers.
            transferred = true;
            previous?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            // The previous session is restored only if no other call has replaced _current in the
            // meantime.
            if (registered)
            {
                lock (Gate)
                {
                    if (ReferenceEquals(_current, session))
                        _current = previous;
                }
            }

            error = "写入 macOS 文件承诺剪贴板失败：" + ex.Message;
            return false;
        }
        finally
        {
            // Covers failures partway through the provider loop too, releasing every provider
            // created so far.
            if (!transferred)
                session?.Dispose();
        }
    }

    /// <summary>
    /// Builds one provider through alloc and initWithFileType:delegate:. Directories are promised
    /// as public.folder and files as public.data. The root's id is wrapped in an NSNumber and
    /// stored as userInfo, which TryGetRoot reads back later. The returned provider is owned by the
    /// caller and released by PromiseSession.Dispose.
    /// </summary>
    private static nint CreateProvider(PromiseRoot root, nint delegateObject)
    {
        var allocated = msg(ClassFilePromiseProvider, SelectorAlloc);
        if (allocated == nint.Zero)
            throw new IOException("无法创建 macOS 文件承诺提供器。");
        var fileType = NSStr(root.IsDirectory ? FileTypeFolder : FileTypeData);
        var provider = msg(
            allocated,
            SelectorInitWithFileTypeDelegate,
            fileType,
            delegateObject);
        if (provider == nint.Zero)
            throw new IOException("无法初始化 macOS 文件承诺提供器。");

        var identifier = msgLongArgument(ClassNumber, SelectorNumberWithLongLong, root.Identifier);
        if (identifier == nint.Zero)
            throw new IOException("无法创建 macOS 文件承诺标识。");
        msg(provider, SelectorSetUserInfo, identifier);
        return provider;
    }

    /// <summary>
    /// Validates the items and groups them by the first path segment. For example, "docs",
    /// "docs/a.txt", "docs/sub" and "docs/sub/b.txt" form the root "docs" with entries "", "a.txt",
    /// "sub" and "sub/b.txt", while "readme.md" forms its own root with the single entry "".
    /// </summary>
    private static IReadOnlyList<PromiseRoot> BuildRoots(
        IReadOnlyList<VirtualClipboardItem> items)
    {
        if (items is null || items.Count == 0)
            throw new ArgumentException("没有可复制的虚拟文件。", nameof(items));
        if (items.Count > MaxItems)
            throw new ArgumentException("一次复制的虚拟文件数量超过上限。", nameof(items));

        // Both collections ignore case, so "A.txt" and "a.txt" count as duplicates and "Docs/x"
        // falls into the "docs" group.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byRoot = new Dictionary<string, List<PromiseEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (item is null)
                throw new ArgumentException("虚拟文件项目为空。", nameof(items));
            var relative = NormalizeRelativePath(item);
            if (!paths.Add(relative))
                throw new ArgumentException("虚拟文件存在重名项目：" + relative, nameof(items));
            if (!item.IsDirectory && item.OpenRead is null)
                throw new ArgumentException("虚拟文件缺少内容流：" + relative, nameof(items));
            if (!item.IsDirectory && item.Size < 0)
                throw new ArgumentException("虚拟文件大小无效：" + relative, nameof(items));

            // The path is split at the first slash: "docs/sub/b.txt" gives the root "docs" and the
            // child "sub/b.txt".
            var slash = relative.IndexOf('/');
            var rootName = slash < 0 ? relative : relative[..slash];
            var childPath = slash < 0 ? "" : relative[(slash + 1)..];
            if (!byRoot.TryGetValue(rootName, out var entries))
                byRoot[rootName] = entries = new List<PromiseEntry>();
            entries.Add(new PromiseEntry(childPath, item));
        }

        var roots = new List<PromiseRoot>(byRoot.Count);
        foreach (var (rootName, entries) in byRoot)
        {
            // Each group needs its top item itself, the entry with an empty child path; listing
            // only "docs/a.txt" without "docs" is rejected.
            var rootEntries = entries.Where(entry => entry.RelativePath.Length == 0).ToList();
            if (rootEntries.Count != 1)
                throw new ArgumentException("虚拟文件缺少根项目：" + rootName, nameof(items));
            var rootItem = rootEntries[0].Item;
            // A file root must be the only entry in its group.
            if (!rootItem.IsDirectory && entries.Count != 1)
                throw new ArgumentException("文件不能同时包含子项目：" + rootName, nameof(items));
            if (rootItem.IsDirectory && rootItem.OpenRead is not null)
                throw new ArgumentException("目录不能包含内容流：" + rootName, nameof(items));

            roots.Add(new PromiseRoot(rootName, rootItem.IsDirectory, rootItem, entries));
        }

        return roots;
    }

    /// <summary>
    /// Turns backslashes into slashes and rejects a leading slash before trimming, so "\\x" fails
    /// instead of quietly becoming "x". Trailing slashes are trimmed, so "docs\\sub\\" becomes
    /// "docs/sub". Empty, ".", ".." and NUL-containing segments are all rejected, which means
    /// "a//b" fails.
    /// </summary>
    private static string NormalizeRelativePath(VirtualClipboardItem item)
    {
        var normalized = (item.RelativePath ?? "").Replace('\\', '/');
        if (normalized.StartsWith("/", StringComparison.Ordinal))
            throw new ArgumentException("虚拟文件名称不能是绝对路径：" + item.RelativePath);
        var trimmed = normalized.Trim('/');
        if (trimmed.Length == 0)
            throw new ArgumentException("虚拟文件名称为空。", nameof(item));
        var segments = trimmed.Split('/');
        if (segments.Any(segment =>
                segment.Length == 0
                || segment == "."
                || segment == ".."
                || segment.IndexOf('\0') >= 0))
        {
            throw new ArgumentException("虚拟文件名称无效：" + item.RelativePath, nameof(item));
        }

        return string.Join('/', segments);
    }

    /// <summary>
    /// Resolves everything once under Gate, and a nonzero ClassPasteboard marks that the work is
    /// done. The check that follows runs on every call and throws if any class, the alloc selector
    /// or the write-promise selector could not be resolved.
    /// </summary>
    private static void EnsureNativeClasses()
    {
        lock (Gate)
        {
            if (ClassPasteboard == nint.Zero)
            {
                ClassPasteboard = objc_getClass("NSPasteboard");
                ClassFilePromiseProvider = objc_getClass("NSFilePromiseProvider");
                ClassString = objc_getClass("NSString");
                ClassNumber = objc_getClass("NSNumber");
                ClassMutableArray = objc_getClass("NSMutableArray");
                ClassOperationQueue = objc_getClass("NSOperationQueue");
                ClassError = objc_getClass("NSError");
                ClassObject = objc_getClass("NSObject");

                SelectorAlloc = sel_registerName("alloc");
                SelectorInit = sel_registerName("init");
                SelectorNew = sel_registerName("new");
                SelectorRelease = sel_registerName("release");
                SelectorGeneralPasteboard = sel_registerName("generalPasteboard");
                SelectorClearContents = sel_registerName("clearContents");
                SelectorWriteObjects = sel_registerName("writeObjects:");
                SelectorArray = sel_registerName("array");
                SelectorAddObject = sel_registerName("addObject:");
                SelectorInitWithFileTypeDelegate = sel_registerName("initWithFileType:delegate:");
                SelectorSetUserInfo = sel_registerName("setUserInfo:");
                SelectorUserInfo = sel_registerName("userInfo");
                SelectorNumberWithLongLong = sel_registerName("numberWithLongLong:");
                SelectorLongLongValue = sel_registerName("longLongValue");
                SelectorStringWithUtf8 = sel_registerName("stringWithUTF8String:");
                SelectorUtf8String = sel_registerName("UTF8String");
                SelectorPath = sel_registerName("path");
                SelectorErrorWithDomainCodeUserInfo = sel_registerName("errorWithDomain:code:userInfo:");
                SelectorFileNameForType = sel_registerName("filePromiseProvider:fileNameForType:");
                SelectorOperationQueue = sel_registerName("operationQueueForFilePromiseProvider:");
                SelectorWritePromise = sel_registerName("filePromiseProvider:writePromiseToURL:completionHandler:");
            }

            if (ClassPasteboard == nint.Zero
                || ClassFilePromiseProvider == nint.Zero
                || ClassString == nint.Zero
                || ClassNumber == nint.Zero
                || ClassMutableArray == nint.Zero
                || ClassOperationQueue == nint.Zero
                || ClassError == nint.Zero
                || ClassObject == nint.Zero
                || SelectorAlloc == nint.Zero
                || SelectorWritePromise == nint.Zero)
            {
                throw new PlatformNotSupportedException(
                    "当前 macOS 环境未加载完整的 AppKit/Foundation 文件承诺接口。");
            }
        }
    }

    /// <summary>
    /// Builds an NSObject subclass that conforms to NSFilePromiseProviderDelegate, with its three
    /// methods bound to the managed callbacks, and returns one shared instance of it. Looking the
    /// class up first avoids trying to register a second class under the same name.
    /// </summary>
    private static nint EnsureDelegateObject()
    {
        lock (Gate)
        {
            if (_delegateObject != nint.Zero)
                return _delegateObject;

            var cls = objc_getClass(DelegateClassName);
            if (cls == nint.Zero)
            {
                cls = objc_allocateClassPair(ClassObject, DelegateClassName, nint.Zero);
                if (cls == nint.Zero)
                    throw new IOException("无法注册 macOS 文件承诺委托类。");

                var protocol = objc_getProtocol("NSFilePromiseProviderDelegate");
                if (protocol == nint.Zero || !class_addProtocol(cls, protocol))
                    throw new IOException("无法注册 macOS 文件承诺委托协议。");

                // In these type encodings, "@@:@@" means an object result with self, _cmd and two
                // object arguments; in "v@:@@@?" the result is void and the last argument is a
                // block.
                if (!class_addMethod(
                        cls,
                        SelectorFileNameForType,
                        Marshal.GetFunctionPointerForDelegate(FileNameForTypeCallbackInstance),
                        "@@:@@")
                    || !class_addMethod(
                        cls,
                        SelectorOperationQueue,
                        Marshal.GetFunctionPointerForDelegate(OperationQueueCallbackInstance),
                        "@@:@")
                    || !class_addMethod(
                        cls,
                        SelectorWritePromise,
                        Marshal.GetFunctionPointerForDelegate(WritePromiseCallbackInstance),
                        "v@:@@@?"))
                {
                    throw new IOException("无法注册 macOS 文件承诺委托方法。");
                }
                // The class can be instantiated only after registration, which must come after the
                // protocol and methods are added.
                objc_registerClassPair(cls);
            }

            var allocated = msg(cls, SelectorAlloc);
            var instance = allocated == nint.Zero ? nint.Zero : msg(allocated, SelectorInit);
            if (instance == nint.Zero)
                throw new IOException("无法创建 macOS 文件承诺委托实例。");
            _delegateObject = instance;
            return instance;
        }
    }
    /// <summary>
    /// The queue comes from +new and is handed out by operationQueueForFilePromiseProvider:, so
    /// write callbacks run on this queue rather than the main queue.
    /// </summary>
    private static nint EnsureOperationQueue()
    {
        lock (Gate)
        {
            if (_operationQueue != nint.Zero)
                return _operationQueue;

            var queue = msg(ClassOperationQueue, SelectorNew);
            if (queue == nint.Zero)
                throw new IOException("无法创建 macOS 文件承诺后台队列。");
            _operationQueue = queue;
            return queue;
        }
    }

    private static nint NewMutableArray() =>
        msg(ClassMutableArray, SelectorArray);

    /// <summary>
    /// Keeping the delegates in static fields keeps them alive, which the function pointers given
    /// to class_addMethod depend on.
    /// </summary>
    private static readonly FileNameForTypeCallback FileNameForTypeCallbackInstance = FileNameForType;
    private static readonly OperationQueueCallback OperationQueueCallbackInstance = OperationQueueForProvider;
    private static readonly WritePromiseCallback WritePromiseCallbackInstance = WritePromise;

    /// <summary>
    /// Each callback signature mirrors its Objective-C method, with self and _cmd first.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint FileNameForTypeCallback(
        nint self,
        nint command,
        nint provider,
        nint fileType);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint OperationQueueCallback(nint self, nint command, nint provider);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WritePromiseCallback(
        nint self,
        nint command,
        nint provider,
        nint url,
        nint completionHandler);

    /// <summary>
    /// A block's invoke function receives the block pointer itself, then the NSError or nil.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CompletionHandler(nint block, nint error);

    /// <summary>
    /// Returns the root's top-level name, which the destination uses for the pasted file or folder.
    /// If the lookup fails it returns a fixed name instead, and the later write reports the
    /// failure.
    /// </summary>
    private static nint FileNameForType(nint self, nint command, nint provider, nint fileType)
    {
        try
        {
            if (TryGetRoot(provider, out var root))
                return NSStr(root.Name);
        }
        catch
        {
            // 文件名回调不能抛异常；返回稳定默认名，真正写入阶段会再报告失效承诺。
        }
        return NSStr("未命名文件");
    }

    /// <summary>
    /// A zero return tells the caller no queue is available.
    /// </summary>
    private static nint OperationQueueForProvider(nint self, nint command, nint provider)
    {
        try
        {
            return EnsureOperationQueue();
        }
        catch
        {
            return nint.Zero;
        }
    }

    /// <summary>
    /// Resolves the root, takes the file URL's path as the exact destination, and writes to it. The
    /// completion block is called in finally on every path, with nil on success or an NSError on
    /// failure.
    /// </summary>
    private static void WritePromise(
        nint self,
        nint command,
        nint provider,
        nint url,
        nint completionHandler)
    {
        nint error = nint.Zero;
        try
        {
            if (!TryGetRoot(provider, out var root))
                throw new IOException("文件承诺已失效，请重新复制后再粘贴。");

            var pathString = NSStringToManaged(msg(url, SelectorPath));
            // A relative or blank path is refused before anything is written.
            if (string.IsNullOrWhiteSpace(pathString) || !Path.IsPathFullyQualified(pathString))
                throw new IOException("Finder 未提供有效的文件承诺目标位置。");

            WriteRoot(root, pathString);
        }
        catch (Exception ex)
        {
            error = CreateError(ex.Message);
        }
        finally
        {
            Complete(completionHandler, error);
        }
    }

    /// <summary>
    /// Reads the NSNumber from the provider's userInfo and looks up its id only in the current
    /// session. A provider whose session was replaced or disposed therefore returns false.
    /// </summary>
    private static bool TryGetRoot(nint provider, out PromiseRoot root)
    {
        root = null!;
        if (provider == nint.Zero)
            return false;
        var userInfo = msg(provider, SelectorUserInfo);
        if (userInfo == nint.Zero)
            return false;
        var identifier = msgLong(userInfo, SelectorLongLongValue);
        lock (Gate)
            return _current is not null && _current.TryGetRoot(identifier, out root!);
    }

    /// <summary>
    /// Refuses a destination that already exists. A file root is written directly through a
    /// temporary file. A directory root is built in a hidden sibling, for example
    /// "/x/.Docs.le-promise-&lt;guid&gt;" for "/x/Docs", and then moved into place with one rename,
    /// so a partial tree never appears under the final name.
    /// </summary>
    private static void WriteRoot(PromiseRoot root, string destination)
    {
        if (File.Exists(destination) || Directory.Exists(destination))
            throw new IOException("Finder 提供的目标已存在：" + destination);

        if (!root.IsDirectory)
        {
            WriteFileAtomically(root.RootItem, destination);
            return;
        }

        var parent = Path.GetDirectoryName(destination);
        if (string.IsNullOrWhiteSpace(parent))
            throw new IOException("文件承诺目标没有父目录：" + destination);
        // The parent is created because the staging directory is placed beside the destination.
        Directory.CreateDirectory(parent);
        var staging = Path.Combine(
            parent,
            "." + Path.GetFileName(destination) + ".le-promise-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            foreach (var entry in root.Entries)
            {
                // The root's own entry is skipped, because the staging directory itself stands for
                // it.
                if (entry.RelativePath.Length == 0)
                    continue;
                var target = CombineUnder(staging, entry.RelativePath);
                if (entry.Item.IsDirectory)
                {
                    Directory.CreateDirectory(target);
                    SetDirectoryWriteTime(target, entry.Item.ModifiedUtc);
                }
                else
                {
                    var childParent = Path.GetDirectoryName(target);
                    if (string.IsNullOrWhiteSpace(childParent))
                        throw new IOException("文件承诺子文件没有父目录：" + target);
                    // The parent is created here since a child file may come before the entry for
                    // its folder, or the folder may not be listed at all.
                    Directory.CreateDirectory(childParent);
                    WriteFileAtomically(entry.Item, target);
                }
            }
            Directory.Move(staging, destination);
            // Clearing staging after the move stops finally from deleting the tree that now lives
            // at the destination.
            staging = "";
            SetDirectoryWriteTime(destination, root.RootItem.ModifiedUtc);
        }
        finally
        {
            // Only a staging tree left by a failure is removed.
            if (staging.Length > 0 && Directory.Exists(staging))
            {
                try { Directory.Delete(staging, true); }
                catch { /* 临时目录清理失败不能掩盖真实的写入错误。 */ }
            }
        }
    }

    /// <summary>
    /// Checks each segment again, joins them under the root and checks that the full result stays
    /// inside it. The root is compared with a trailing separator, so "/s/ab" is not accepted as
    /// lying under "/s/a". The full path is returned.
    /// </summary>
    private static string CombineUnder(string root, string relative)
    {
        var combined = root;
        foreach (var segment in relative.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.IndexOf('\0') >= 0)
                throw new IOException("文件承诺子路径无效：" + relative);
            combined = Path.Combine(combined, segment);
        }
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var combinedFull = Path.GetFullPath(combined);
        if (!combinedFull.StartsWith(rootFull, StringComparison.Ordinal))
            throw new IOException("文件承诺子路径越过目标目录：" + relative);
        return combinedFull;
    }

    /// <summary>
    /// Copies the stream into a hidden temporary sibling and flushes it to disk. It then checks the
    /// byte count against the declared Size and only then renames the file to the destination. For
    /// example, a Size of 10 with a stream that yields 8 bytes throws, and the temporary file is
    /// deleted.
    /// </summary>
    private static void WriteFileAtomically(VirtualClipboardItem item, string destination)
    {
        if (item.OpenRead is null)
            throw new IOException("虚拟文件缺少内容流：" + item.RelativePath);
        if (File.Exists(destination) || Directory.Exists(destination))
            throw new IOException("Finder 提供的文件目标已存在：" + destination);

        var parent = Path.GetDirectoryName(destination);
        if (string.IsNullOrWhiteSpace(parent))
            throw new IOException("文件承诺目标没有父目录：" + destination);
        Directory.CreateDirectory(parent);

        var temp = Path.Combine(
            parent,
            "." + Path.GetFileName(destination) + ".le-part-" + Guid.NewGuid().ToString("N"));
        try
        {
            long copied = 0;
            // A null stream from OpenRead is treated as a failure.
            using (var source = item.OpenRead() ?? throw new IOException("无法打开虚拟文件内容：" + item.RelativePath))
            using (var target = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                FileOptions.SequentialScan))
            {
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    copied += read;
                }
                // Flush(true) also pushes the operating system buffers to disk before the rename
                // makes the file visible.
                target.Flush(true);
            }
            if (copied != item.Size)
            {
                throw new IOException(
                    $"虚拟文件读取长度不一致：{item.RelativePath}（预期 {item.Size}，实际 {copied}）。");
            }
            // File.Move without overwrite throws if the destination appeared after the earlier
            // check.
            File.Move(temp, destination);
            temp = "";
            SetFileWriteTime(destination, item.ModifiedUtc);
        }
        finally
        {
            if (temp.Length > 0 && File.Exists(temp))
            {
                try { File.Delete(temp); }
                catch { /* 临时文件清理失败不能掩盖真实的写入错误。 */ }
            }
        }
    }

    private static void SetFileWriteTime(string path, DateTime value)
    {
        // The default DateTime means no time is known, so the file keeps its write time;
        // ToUniversalTime treats an Unspecified value as local time.
        if (value == default)
            return;
        try { File.SetLastWriteTimeUtc(path, value.ToUniversalTime()); }
        catch { /* 修改时间无法写入不影响已完成的内容写入。 */ }
    }

    private static void SetDirectoryWriteTime(string path, DateTime value)
    {
        // Same rule as for files: the default value leaves the directory's time as it is.
        if (value == default)
            return;
        try { Directory.SetLastWriteTimeUtc(path, value.ToUniversalTime()); }
        catch { /* 修改时间无法写入不影响已完成的内容写入。 */ }
    }

    /// <summary>
    /// Builds an NSError with the fixed domain, code 1 and no userInfo, or returns zero if that
    /// fails, which the completion block receives as nil.
    /// </summary>
    private static nint CreateError(string message)
    {
        try
        {
            var domain = NSStr(ErrorDomain);
            return msgError(ClassError, SelectorErrorWithDomainCodeUserInfo, domain, 1, nint.Zero);
        }
        catch
        {
            return nint.Zero;
        }
    }

    /// <summary>
    /// Calls an Objective-C block directly. In the block layout, the invoke pointer follows the isa
    /// pointer and two 32-bit fields, hence the offset of pointer size plus 8. The block is passed
    /// as its own first argument.
    /// </summary>
    private static void Complete(nint completionHandler, nint error)
    {
        if (completionHandler == nint.Zero)
            return;
        try
        {
            var functionPointer = Marshal.ReadIntPtr(completionHandler, nint.Size + 8);
            if (functionPointer == nint.Zero)
                return;
            Marshal.GetDelegateForFunctionPointer<CompletionHandler>(functionPointer)(
                completionHandler,
                error);
        }
        catch
        {
            // 完成回调本身无法再向调用方传递 Objective-C 错误；保留崩溃隔离。
        }
    }

    private static nint NSStr(string value)
    {
        // stringWithUTF8String: reads a NUL-terminated C string and copies it, so the unmanaged
        // buffer can be freed right after the call.
        var bytes = Encoding.UTF8.GetBytes(value + '\0');
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return msg(ClassString, SelectorStringWithUtf8, buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Returns null for a nil string or a nil UTF8String result.
    /// </summary>
    private static string? NSStringToManaged(nint value)
    {
        if (value == nint.Zero)
            return null;
        var bytes = msg(value, SelectorUtf8String);
        return bytes == nint.Zero ? null : Marshal.PtrToStringUTF8(bytes);
    }

    /// <summary>
    /// One top-level pasted item. Entries includes the root's own entry, whose path is empty.
    /// Identifier is assigned by TrySetFiles after construction.
    /// </summary>
    private sealed class PromiseRoot
    {
        public PromiseRoot(
            string name,
            bool isDirectory,
            VirtualClipboardItem rootItem,
            IReadOnlyList<PromiseEntry> entries)
        {
            Name = name;
            IsDirectory = isDirectory;
            RootItem = rootItem;
            Entries = entries;
        }

        public long Identifier { get; set; }
        public string Name { get; }
        public bool IsDirectory { get; }
        public VirtualClipboardItem RootItem { get; }
        public IReadOnlyList<PromiseEntry> Entries { get; }
    }

    /// <summary>
    /// RelativePath is relative to the root's name and is empty for the root itself.
    /// </summary>
    private sealed record PromiseEntry(string RelativePath, VirtualClipboardItem Item);

    /// <summary>
    /// Owns the providers created by one TrySetFiles call and the id-to-root map used by callbacks.
    /// Dispose runs once, releases each provider, and then empties both collections.
    /// </summary>
    private sealed class PromiseSession : IDisposable
    {
        private readonly Dictionary<long, PromiseRoot> _roots = new();
        private readonly List<nint> _providers = new();
        private bool _disposed;

        public PromiseSession(IReadOnlyList<PromiseRoot> roots) => Roots = roots;

        public IReadOnlyList<PromiseRoot> Roots { get; }
        public IReadOnlyList<nint> Providers => _providers;

        /// <summary>
        /// Dictionary.Add throws on a repeated id.
        /// </summary>
        public void AddRoot(PromiseRoot root) => _roots.Add(root.Identifier, root);

        public void AddProvider(nint provider) => _providers.Add(provider);

        public bool TryGetRoot(long identifier, out PromiseRoot root) =>
            _roots.TryGetValue(identifier, out root!);

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            foreach (var provider in _providers)
            {
                try { msg(provider, SelectorRelease); }
                catch { /* 释放路径只能尽力而为。 */ }
            }
            _providers.Clear();
            _roots.Clear();
        }
    }
}
