using GC.Services;

namespace GC.Models;

/// <summary>
/// 已安装的模型包：目录 &lt;id&gt;/ 下有清单 &lt;id&gt;.json 与功能目录 &lt;id&gt;.model/
/// （程序集 &lt;id&gt;.dll、data/、preview.png）。
/// </summary>
public class ModelPackage
{
    public ModelManifest Manifest { get; init; } = new();
    public string Directory { get; init; } = "";
    public long SizeBytes { get; init; }

    public string Id => Manifest.Id;
    public string LocalizedName => L.I.Pick(Manifest.Name, Id);
    public string ModelDirectory => Path.Combine(Directory, Id + ".model");
    public string AssemblyPath => Path.Combine(ModelDirectory, Id + ".dll");
    public string DataDirectory => Path.Combine(ModelDirectory, "data");
    public string PreviewPath => Path.Combine(ModelDirectory, "preview.png");
}

/// <summary>下载源里的模型：同样的包布局，外加来自哪个源。</summary>
public sealed class RemoteModel : ModelPackage
{
    public string SourceId { get; init; } = "";
}
