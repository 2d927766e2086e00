/*
 * Drops cached sort results for one category or for all of them, then clears the index with the
 * same category argument; also passes the older four-argument insert call through to the
 * five-argument overload.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Models;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        /// <summary>清除排序缓存；传 categoryId 时只清该分区，null 表示全部。</summary>
        public static void InvalidateCache(string categoryId = null)
        {
            lock (Sync)
            {
                // The cache may not exist yet, and calling Remove on null would throw.
                if (_cacheByCategory != null)
                {
                    // An empty string also clears every category, like null.
                    if (string.IsNullOrEmpty(categoryId))
                        _cacheByCategory = null;
                    else
                        _cacheByCategory.Remove(categoryId);
                }
            }

            // Runs after the lock is released.
            InvalidateIndex(categoryId);
        }

        /// <summary>兼容旧入口，实际始终复用统一资产插入链路。</summary>
        public static Shape TryInsertAsAsset(Application app, Slide targetSlide, int shapeIndex,
            string categoryId = "arrow")
        {
            return TryInsertAsAsset(app, targetSlide, shapeIndex, categoryId, null);
        }
    }
}
