using GC.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GC.UI.Server;

public static partial class BackendServer
{
    /// <summary>
    /// 打开模型窗口。回应一律是 LaunchResultDto { ok, message }：成功 200；找不到模型 404；
    /// 被拒（契约太新、完整性不符、缺程序集、没有桌面……）422，message 即原因。
    /// </summary>
    static partial void MapModelWindowRoutes(WebApplication app, AppServices services)
    {
        app.MapPost("/api/models/{id}/launch", async (string id) =>
        {
            var package = services.Models.Find(id);
            if (package is null)
                return Results.Json(new LaunchResultDto(false, L.I.F("找不到模型 {0}", id)), statusCode: StatusCodes.Status404NotFound);
            try
            {
                return Results.Json(new LaunchResultDto(true, await services.Avalonia.LaunchAsync(package)));
            }
            catch (Exception ex)
            {
                return Results.Json(new LaunchResultDto(false, ex.Message), statusCode: StatusCodes.Status422UnprocessableEntity);
            }
        });
    }
}
