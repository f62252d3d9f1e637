/*
 * Lists installed models by rescanning ModelRoot on every call, wrapping each manifest and folder
 * in a ModelPackage with its size on disk. Find and Delete build on that scan. Changed tells
 * listeners when the folder contents change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GC.Models;

namespace GC.Services;

public sealed class ModelRepository
{
    private readonly AppPaths _paths;
    public ModelRepository(AppPaths paths) { _paths = paths; }

    /// <summary>模型目录有变化时发生（新装、卸载）。</summary>
    public event Action? Changed;

    /// <summary>扫描模型目录，列出其中的模型包。</summary>
    public IReadOnlyList<ModelPackage> Scan()
    {
        _paths.WaitForDevelopmentModels();
        var list = new List<ModelPackage>();
        foreach (var (manifest, dir) in ModelScanner.Scan(_paths.ModelRoot))
        {
            list.Add(new ModelPackage
            {
                Manifest = manifest,
                Directory = dir,
                SizeBytes = ModelScanner.DirectorySize(dir)
            });
        }
        return list;
    }

    /// <summary>
    /// Each call rescans the disk; with duplicate ids, the first one in scan order wins.
    /// </summary>
    public ModelPackage? Find(string id) =>
        Scan().FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public bool Delete(string id)
    {
        var pkg = Find(id);
        // Returns false for an unknown id or a failed delete; Changed is raised only after a
        // successful delete.
        if (pkg is null) return false;

        try
        {
            Directory.Delete(pkg.Directory, recursive: true);
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"删除模型失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>装完一个模型后通知列表刷新。</summary>
    public void NotifyChanged() => Changed?.Invoke();
}
