/*
 * Walks a WPF visual tree depth-first to find elements: either every Rectangle whose Name starts
 * with "clip", or the first FrameworkElement with an exact Name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Windows.Shapes;


namespace dalroren
{
    public class UserHelperUtilities
    {
        /// <summary>
        /// 获取所有剪切块
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static List<Rectangle> GetClipRectangles(DependencyObject parent)
        {
            // Recurses into each child that is not a match; a matching Rectangle's own children
            // are not searched. Results come in depth-first, child-index order.
            var result = new List<Rectangle>();
            for (var i = 0; i <= VisualTreeHelper.GetChildrenCount(parent) - 1; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child != null)
                {
                    if (child is Rectangle && ((Rectangle)child).Name.StartsWith("clip"))
                    {
                        result.Add((Rectangle)child);
                        continue;
                    }
                    else
                    {
                        result.AddRange(GetClipRectangles(child));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns one element, the first match in depth-first order: a child is checked before its
        /// descendants, and its descendants before later siblings. Returns null when nothing
        /// matches.
        /// </summary>
        public static FrameworkElement GetChildObjects(DependencyObject obj, string name)
        {
            for (var i = 0; i <= VisualTreeHelper.GetChildrenCount(obj) - 1; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);

                if (child != null)
                {
                    if (child is FrameworkElement && ((FrameworkElement)child).Name == name)
                    {
                        return (FrameworkElement)child;
                    }
                    else
                    {
                        child = GetChildObjects(child, name);
                        if (child != null)
                        {
                            return (FrameworkElement)child;
                        }
                    }
                }
            }
            return null;
        }
    }
}
