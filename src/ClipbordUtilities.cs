/*
 * Moves lists of BeatItem objects through the system clipboard under one private custom format
 * name, so the check, the read and the write all use the same format.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace dalroren
{
    public static class ClipbordUtilities
    {
        private static readonly String Format = "dalroren.BeatItem.ClipboardFomat1";

        /// <summary>
        /// 检查系统粘贴板是否有BeatItem
        /// </summary>
        /// <returns></returns>
        public static bool CheckClipboardDataIsBeatItem()
        {
            return Clipboard.ContainsData(Format);
        }

        /// <summary>
        /// 获取粘贴板的BeatItem，如果没有则返回null
        /// </summary>
        /// <returns></returns>
        public static List<BeatItem> GetBeatItemsFromClipboard()
        {
            var iData = Clipboard.GetDataObject();
            if (iData == null)
            {
                return null;
            }
            // Returns null both when nothing is stored under the format and when the stored data
            // is not a List<BeatItem>, because of the as cast.
            return iData.GetData(Format, true) as List<BeatItem>;
        }

        /// <summary>
        /// 设置到粘贴板
        /// </summary>
        /// <param name="items"></param>
        public static void SetBeatItemsToClipboard(List<BeatItem> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }
            Clipboard.SetData(Format, items);
        }
    }
}
