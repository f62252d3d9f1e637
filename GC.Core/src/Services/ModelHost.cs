/*
 * Loads a model package into its own collectible AssemblyLoadContext and returns a LoadedModel
 * that owns the view, the runtime and the context. CreateSession checks, in order, the manifest
 * contract version, the minimum launcher version, the integrity record and the assembly file. It
 * then loads the assembly, creates the factory and runtime, and builds the ModelContext. Load and
 * LoadAsync run Prepare and CreateView; if anything fails once the session exists, the runtime is
 * disposed and the context unloaded before the exception is rethrown. After Complete, cleanup
 * belongs to LoadedModel.Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Avalonia.Controls;
using GC.ModelSdk;
using GC.Models;

namespace GC.Services;

/// <summary>
/// 在可卸载的 AssemblyLoadContext 里加载模型程序集：先核对契约版本、启动器版本与完整性记录，
/// 再创建模型入口与界面。加载失败时释放模型并卸载程序集。
/// </summary>
public sealed class ModelHost
{
    /// <summary>与模型工程里 ModelContract.ApiVersion 同步：改契约必须升版本，启动器与模型才能识别不匹配。</summary>
    public const int SupportedApiVersion = 1;

    private readonly AppPaths _paths;
    private readonly SettingsService _settings;
    private readonly MemoryBudget _memory;

    public ModelHost(AppPaths paths, SettingsService settings, MemoryBudget memory)
    {
        _paths = paths; _settings = settings; _memory = memory;
    }

    public LoadedModel Load(ModelPackage package, Action requestClose, Action<double, string>? progress = null)
    {
        // Runs Prepare synchronously on the caller's thread; LoadAsync moves that step off it.
        var session = CreateSession(package, requestClose, progress);
        try
        {
            session.Runtime.Prepare(session.Context);
            var view = session.Runtime.CreateView(session.Context)
                ?? throw new InvalidOperationException("模型没有返回界面");
            // Complete hands the runtime and load context to the returned LoadedModel; the Session
            // is not disposed on this path.
            return session.Complete(view);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    public async Task<LoadedModel> LoadAsync(ModelPackage package, Action requestClose, Action<double, string>? progress = null)
    {
        var session = CreateSession(package, requestClose, progress);
        try
        {
            // Prepare 放到后台线程，界面仍回到 UI 线程上创建。
            await Task.Run(() => session.Runtime.Prepare(session.Context)).ConfigureAwait(true);
            var view = session.Runtime.CreateView(session.Context)
                ?? throw new InvalidOperationException("模型没有返回界面");
            return session.Complete(view);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    private Session CreateSession(ModelPackage package, Action requestClose, Action<double, string>? progress)
    {
        var apiVersion = package.Manifest.ApiVersion;
        // The manifest may declare any version from 1 to SupportedApiVersion. This is checked
        // before any file is read, so an incompatible package fails without loading code.
        if (apiVersion < 1)
            throw new InvalidOperationException($"模型清单的 apiVersion 非法: {apiVersion}");
        if (apiVersion > SupportedApiVersion)
            throw new InvalidOperationException(
                $"该模型需要更新的启动器（模型契约 v{apiVersion}，当前支持 v{SupportedApiVersion}）。" +
                "请先更新启动器，或让模型作者发布兼容版本。");

        var minAppVersion = package.Manifest.MinAppVersion;
        // Skipped when the manifest names no minimum; CompareVersions decides the order.
        if (!string.IsNullOrWhiteSpace(minAppVersion)
            && CompareVersions(LauncherRuntimeInfo.CurrentLauncherVersion, minAppVersion) < 0)
            throw new InvalidOperationException(
                $"该模型要求启动器 ≥ v{minAppVersion}，当前为 v{LauncherRuntimeInfo.CurrentLauncherVersion}");

        var integrity = ModelIntegrity.VerifyForLoad(package.Directory, package.Id);
        if (!integrity.Ok)
        {
            var message = $"模型完整性校验失败（{package.Id}）：{integrity.Message}。" +
                          "请删除该模型目录让启动器重新下载。";
            // An integrity failure throws unless GC_ALLOW_TAMPERED_MODELS is exactly "1", in which
            // case it is only logged and loading continues.
            if (Environment.GetEnvironmentVariable("GC_ALLOW_TAMPERED_MODELS") == "1")
                Console.Error.WriteLine($"[warn] {message}（已按 GC_ALLOW_TAMPERED_MODELS 放行）");
            else
                throw new InvalidOperationException(message);
        }
        else if (!integrity.Present && Environment.GetEnvironmentVariable("GC_STRICT_MODELS") == "1")
        {
            // Reached only when the check passed but no record exists and GC_STRICT_MODELS is "1";
            // without strict mode a package with no record still loads.
            throw new InvalidOperationException($"模型缺少完整性记录（{package.Id}），严格模式下拒绝加载");
        }

        var assemblyPath = package.AssemblyPath;
        if (!File.Exists(assemblyPath))
            throw new FileNotFoundException($"模型缺少功能程序集：{assemblyPath}", assemblyPath);

        // The context is named after the assembly's folder, and the model's private dependencies
        // are looked up in that folder.
        var loadContext = new ModelLoadContext(Path.GetDirectoryName(assemblyPath)!);
        try
        {
            var factoryType = ResolveFactoryType(loadContext.LoadFromAssemblyPath(assemblyPath), package.Manifest.Type)
                ?? throw new InvalidOperationException("模型程序集里没有找到 IModelFactory 实现");
            if (Activator.CreateInstance(factoryType) is not IModelFactory factory)
                throw new InvalidOperationException($"无法创建模型入口：{factoryType.FullName}");
            // Unlike the manifest check, the factory inside the assembly must report exactly
            // SupportedApiVersion.
            if (factory.ApiVersion != SupportedApiVersion)
                throw new InvalidOperationException(
                    $"模型程序集的契约版本为 v{factory.ApiVersion}，启动器支持 v{SupportedApiVersion}；" +
                    "请更新到匹配的版本");

            var runtime = factory.Create();
            // Language and budget are copied as they are now; later language switches or budget
            // changes don't reach this context.
            var modelContext = new ModelContext(package, L.I.Language, _memory.BudgetMb, requestClose, progress);
            return new Session(loadContext, runtime, modelContext);
        }
        catch
        {
            // Before a Session exists, only the load context needs releasing.
            loadContext.Unload();
            throw;
        }
    }

    private static Type? ResolveFactoryType(Assembly assembly, string? typeName)
    {
        // The manifest's Type name wins when the assembly defines it. Otherwise the first concrete
        // IModelFactory implementation in GetTypes order is used.
        if (!string.IsNullOrWhiteSpace(typeName))
        {
            var named = assembly.GetType(typeName, throwOnError: false);
            if (named is not null) return named;
        }
        foreach (var type in assembly.GetTypes())
        {
            // The match works because GC.ModelSdk resolves from the default context (see
            // ModelLoadContext.Shared), so the model and the launcher share one IModelFactory
            // type.
            if (!type.IsAbstract && !type.IsInterface && typeof(IModelFactory).IsAssignableFrom(type))
                return type;
        }
        return null;
    }

    private static int CompareVersions(string left, string right)
    {
        // Trims a leading v and splits on dots. Each piece keeps only its digits, cut to six so
        // int.TryParse cannot overflow. The result is padded with zeros to at least four parts.
        static int[] Parts(string value)
        {
            var pieces = value.Trim().TrimStart('v', 'V').Split('.');
            var parts = new int[Math.Max(4, pieces.Length)];
            for (var i = 0; i < pieces.Length; i++)
            {
                var digits = new string(Array.FindAll(pieces[i].ToCharArray(), char.IsDigit));
                if (digits.Length > 6) digits = digits.Substring(0, 6);
                parts[i] = int.TryParse(digits, out var n) ? n : 0;
            }
            return parts;
        }

        var a = Parts(left);
        var b = Parts(right);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    private sealed class Session : IDisposable
    {
        private readonly ModelLoadContext _context;

        public Session(ModelLoadContext context, IModelRuntime runtime, ModelContext modelContext)
        {
            _context = context;
            Runtime = runtime;
            Context = modelContext;
        }

        public IModelRuntime Runtime { get; }
        public ModelContext Context { get; }

        public LoadedModel Complete(Control view) => new(_context, Runtime, view);

        /// <summary>
        /// Each step is caught separately, so a runtime whose Dispose throws still lets the context
        /// unload.
        /// </summary>
        public void Dispose()
        {
            try { Runtime.Dispose(); }
            catch (Exception ex) { Console.Error.WriteLine($"释放模型失败: {ex.Message}"); }
            try { _context.Unload(); }
            catch (Exception ex) { Console.Error.WriteLine($"卸载模型程序集失败: {ex.Message}"); }
        }
    }
}

/// <summary>已加载的模型：持有界面、运行时与程序集上下文，释放时依次清理。</summary>
public sealed class LoadedModel : IDisposable
{
    private readonly ModelLoadContext _context;
    private readonly IModelRuntime _runtime;
    private bool _disposed;

    public LoadedModel(ModelLoadContext context, IModelRuntime runtime, Control view)
    {
        _context = context;
        _runtime = runtime;
        View = view;
    }

    public Control View { get; }

    public void Dispose()
    {
        // Later calls return at once. The view, the runtime and the context are released in that
        // order, each guarded so a failure doesn't skip the rest.
        if (_disposed) return;
        _disposed = true;
        try { (View as IDisposable)?.Dispose(); }
        catch (Exception ex) { Console.Error.WriteLine($"释放模型视图失败: {ex.Message}"); }
        try { _runtime.Dispose(); }
        catch (Exception ex) { Console.Error.WriteLine($"释放模型失败: {ex.Message}"); }
        try { _context.Unload(); }
        catch (Exception ex) { Console.Error.WriteLine($"卸载模型程序集失败: {ex.Message}"); }
    }
}

/// <summary>可卸载的模型程序集上下文：SDK、Avalonia 与系统程序集共享宿主的，其余从模型目录加载。</summary>
public sealed class ModelLoadContext : AssemblyLoadContext
{
    /// <summary>
    /// These names resolve from the default context rather than the model folder. Host and model
    /// therefore share one copy of the SDK contract and of the Avalonia and Skia types that the
    /// view is built from.
    /// </summary>
    private static readonly HashSet<string> Shared = new(StringComparer.OrdinalIgnoreCase)
    {
        "GC.ModelSdk",
        "Avalonia",
        "Avalonia.Base",
        "Avalonia.Controls",
        "Avalonia.Desktop",
        "Avalonia.Skia",
        "Avalonia.Themes.Fluent",
        "SkiaSharp",
        "HarfBuzzSharp",
    };

    private readonly string _directory;

    /// <summary>
    /// isCollectible is what lets Unload release the model's assemblies.
    /// </summary>
    public ModelLoadContext(string directory)
        : base($"model:{Path.GetFileName(directory)}", isCollectible: true)
    {
        _directory = directory;
    }

    /// <summary>
    /// Returning null defers to the default context. Any other name is loaded from
    /// &lt;directory&gt;/&lt;name&gt;.dll when that file exists; otherwise default resolution is
    /// tried.
    /// </summary>
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        var name = assemblyName.Name;
        if (string.IsNullOrEmpty(name)) return null;
        if (Shared.Contains(name)) return null;
        if (name.StartsWith("System.", StringComparison.OrdinalIgnoreCase)) return null;
        if (name is "System" or "netstandard" or "mscorlib") return null;

        var path = Path.Combine(_directory, name + ".dll");
        if (!File.Exists(path)) return null;
        return LoadFromAssemblyPath(path);
    }
}

/// <summary>交给模型的运行环境：目录、语言、内存预算与回调。</summary>
public sealed class ModelContext : IModelContext
{
    private readonly Action _requestClose;
    private readonly Action<double, string>? _progress;

    public ModelContext(ModelPackage package, string language, int memoryMb, Action requestClose, Action<double, string>? progress)
    {
        _progress = progress;
        ModelId = package.Id;
        ModelDirectory = package.Directory;
        DataDirectory = package.DataDirectory;
        Language = language;
        MemoryBudgetMb = memoryMb;
        _requestClose = requestClose;
    }

    public string ModelId { get; }
    public string ModelDirectory { get; }
    public string DataDirectory { get; }
    public string Language { get; }
    public int MemoryBudgetMb { get; }

    /// <summary>
    /// Forwards to the requestClose callback given to ModelHost.Load or LoadAsync.
    /// </summary>
    public void RequestClose() => _requestClose();

    public void ReportProgress(double value, string? message = null) => _progress?.Invoke(value, message!);

    public void Log(string message) => Console.WriteLine(message);
}
