/*
 * Project settings with value semantics: Clone copies all five properties, and ==, != and Equals
 * compare exactly those five. The default constructor takes the key name from the registry
 * defaults and uses denominator 4, FREE type and synthesis mode 0.
 */
using Melanchall.DryWetMidi.Interaction;

namespace dalroren
{
    /// <summary>
    /// 工程设置信息
    /// </summary>
    public class ProjectSetting
    {
        public string No1KeyName { get; set; }           //1=的按键
        public int Denominator { get; set; }            //取整定拍
        public string EQAfterMix { get; set; }           //混响后均衡器
        public ProjectType ProjectType { get; set; }      //工程类型
        public int SynMode { get; set; }                 //音调算法

        public ProjectSetting()
        {
            No1KeyName = RegistryConfig.Default.DefaultKeyboard;
            EQAfterMix = string.Empty;
            Denominator = 4;
            ProjectType = ProjectType.FREE;
            SynMode = 0;
        }

        public ProjectSetting(string No1KeyName,string EQAfterMix,ProjectType ProjectType, int Denominator,int SynMode)
        {
            this.No1KeyName = No1KeyName;
            this.EQAfterMix = EQAfterMix;
            this.ProjectType = ProjectType;
            this.Denominator = Denominator;
            this.SynMode = SynMode;
        }

        public ProjectSetting Clone()
        {
            return new ProjectSetting(No1KeyName, EQAfterMix, ProjectType, Denominator, SynMode);
        }

        public static bool operator ==(ProjectSetting v1, ProjectSetting v2)
        {
            // Reference equality comes first, so two nulls, or the same instance twice, compare
            // equal.
            if (ReferenceEquals(v1, v2))
            {
                return true;
            }
            if (((object)v1 == null) || ((object)v2 == null))
            {
                return false;
            }

            return v1.No1KeyName == v2.No1KeyName && v1.EQAfterMix == v2.EQAfterMix && v1.ProjectType == v2.ProjectType && v1.SynMode == v2.SynMode && v1.Denominator == v2.Denominator;
        }

        public static bool operator !=(ProjectSetting change1, ProjectSetting change2)
        {
            return !(change1 == change2);
        }
        public override bool Equals(object obj)
        {
            // A null or non-ProjectSetting argument becomes null after the cast and compares
            // unequal, because this is never null.
            return (this == (obj as ProjectSetting));
        }
        public override int GetHashCode()
        {
            // Combines all five properties with seeds 17 and 23. No1KeyName and EQAfterMix must be
            // non-null here, since GetHashCode is called on them directly.
            return (((((unchecked(17 * 23) + No1KeyName.GetHashCode()) * 23 + EQAfterMix.GetHashCode()) * 23 + Denominator.GetHashCode()) * 23 + ProjectType.GetHashCode()) * 23 + SynMode.GetHashCode());
        }
    }
}
