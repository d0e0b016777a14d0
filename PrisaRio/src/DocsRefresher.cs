/*
 * Refreshes the Grasshopper2 documentation database through reflection, so no compile-time
 * reference to the docs API is needed. It finds the Docs type in the loaded assemblies, reads its
 * static Database property, then calls that object's UpdateFiles method. Each missing piece logs a
 * warning and returns early, and no exception leaves the method.
 */
using System;
using System.Reflection;

namespace PrisaRio
{
    /// <summary>
    /// 插件加载完成后刷新一次文档数据库，确保使用本插件提供的中文文档资源。
    /// </summary>
    internal static class DocsRefresher
    {
        public static void Refresh()
        {
            try
            {
                Type docsType = null;
                // The first assembly that exposes the type is used; assemblies whose GetType
                // throws are skipped.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        docsType = a.GetType("Grasshopper2.Documentation.Docs", false);
                        if (docsType != null) break;
                    }
                    catch { }
                }
                if (docsType == null) { Log.Warn("未找到 Grasshopper2.Documentation.Docs"); return; }

                var dbProp = docsType.GetProperty("Database", BindingFlags.Public | BindingFlags.Static);
                var database = dbProp?.GetValue(null, null);
                if (database == null) { Log.Warn("文档数据库尚未创建，跳过刷新"); return; }

                var update = database.GetType().GetMethod("UpdateFiles", BindingFlags.Public | BindingFlags.Instance);
                if (update == null) { Log.Warn("未找到 Database.UpdateFiles"); return; }

                update.Invoke(database, null);
                Log.Info("文档数据库已刷新");
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps exceptions thrown inside UpdateFiles, so the inner message is
                // logged when there is one.
                Log.Warn("刷新文档失败: " + (tie.InnerException?.Message ?? tie.Message));
            }
            catch (Exception ex)
            {
                Log.Warn("刷新文档失败: " + ex.Message);
            }
        }
    }
}
