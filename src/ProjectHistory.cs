/*
 * Recent-projects list of at most five entries, stored under the current user's registry key and
 * mirrored in an observable collection. The single instance from Get loads the last project and
 * the history in its private constructor. AddItem updates the registry first: each value's name is
 * the access time in round-trip format and its data is the project path. It then updates Items so
 * the list stays newest first with no duplicate paths. Errors while loading are logged rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;

namespace dalroren
{
    public class ProjectHistoryItem
    {
        public string Path { get; set; }
        public DateTime AccessTime { get; set; }
    }

    public class ProjectHistory
    {
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created when the type initializes, so the registry is read on first use of the class.
        /// </summary>
        static ProjectHistory _instance = new ProjectHistory();
        public static ProjectHistory Get()
        {
            return _instance;
        }
        public string LastProject { get; private set; }

        const int MaxItems = 5;
        /// <summary>
        /// LastProject is set before any registry access, so it changes even if the key cannot be
        /// created.
        /// </summary>
        public void AddItem(string project_file)
        {
            LastProject = project_file;
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"SoftWare\dalroren"))
            {
                if (reg == null)
                    return;
                reg.SetValue(@"LastProject", project_file);
                using (RegistryKey history = reg.CreateSubKey(@"History"))
                {
                    if (history == null)
                        return;
                    //检查重复,有则删除
                    foreach (string key_name in history.GetValueNames())
                    {
                        // Every value whose data equals the path is deleted, so reopening a
                        // project does not take a second slot.
                        if (history.GetValue(key_name) as string == project_file)
                        {
                            history.DeleteValue(key_name);
                        }
                    }
                    //限制最大条目
                    {
                        string[] names = history.GetValueNames();
                        // The count is taken after duplicates are removed, and the +1 makes room
                        // for the entry about to be added; with five values left, one is deleted.
                        // Deletion takes the first names in the order GetValueNames returned them.
                        int deldelta = (history.ValueCount + 1) - MaxItems;
                        if (deldelta > 0)
                        {
                            foreach (string key_name in names)
                            {
                                history.DeleteValue(key_name);
                                if (--deldelta <= 0)
                                    break;
                            }
                        }
                    }
                    //添加新条目
                    DateTime cur_time = DateTime.Now;
                    // The "o" format gives a unique, parseable name, which Init reads back with
                    // DateTime.TryParse.
                    history.SetValue(cur_time.ToString("o"), project_file);

                    //应用新键（键唯一，值可重复）
                    for (int i = 0; i < Items.Count;)
                    {
                        // The index only advances when nothing is removed, so adjacent duplicates
                        // are all caught.
                        if (Items[i].Path == project_file)
                            Items.RemoveAt(i);
                        else
                            ++i;
                    }
                    // The new entry goes to index 0 so Items stays newest first, then any excess
                    // is trimmed from the oldest end.
                    Items.Insert(0, new ProjectHistoryItem() { Path = project_file, AccessTime = cur_time });
                    while (Items.Count > MaxItems)
                        Items.RemoveAt(Items.Count - 1);
                }
            }
        }

        //由新到旧排列
        public ObservableCollection<ProjectHistoryItem> Items { get; private set; }

        /// <summary>
        /// The constructor is private, so Get is the only way to reach the history.
        /// </summary>
        private ProjectHistory()
        {
            Init();
        }

        void Init()
        {
            Items = new ObservableCollection<ProjectHistoryItem>();
            try
            {
                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"SoftWare\dalroren"))
                {
                    if (reg == null)
                        return;
                    LastProject = reg.GetValue(@"LastProject") as string;
                    using (RegistryKey history = reg.OpenSubKey(@"History"))
                    {
                        if (history == null)
                            return;

                        List<ProjectHistoryItem> project_items = new List<ProjectHistoryItem>();

                        // Values whose names do not parse as dates are skipped with a warning, and
                        // values with empty paths are skipped silently. Reading stops once five
                        // items are collected, taken in enumeration order before sorting.
                        foreach (string key_name in history.GetValueNames())
                        {
                            string project_file = history.GetValue(key_name) as string;
                            DateTime access_time;
                            if (!DateTime.TryParse(key_name, out access_time))
                            {
                                Logger.Warn("cannot parse history entry name {0}", key_name);
                                continue;
                            }
                            if (!string.IsNullOrEmpty(project_file))
                            {
                                project_items.Add(new ProjectHistoryItem() { Path = project_file, AccessTime = access_time });
                                if (project_items.Count >= MaxItems)
                                    break;
                            }
                        }

                        // Sorting by access time, newest first, gives the same order AddItem
                        // keeps.
                        IOrderedEnumerable<ProjectHistoryItem> order_items = project_items.OrderByDescending(p => p.AccessTime);
                        foreach (ProjectHistoryItem item in order_items)
                        {
                            Items.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Items is already created, so after a failure it holds whatever was added before
                // the exception, possibly nothing.
                Logger.Error(ex);
            }
        }
    }
}
