using Pancake.Utility;

namespace Pancake.Interfaces
{
    //projects needed to be localized implemented this interface.
    public interface IPancakeLocalizable
    {
        /// <summary>
        /// Fetch localized name. If not applicaple, return string.Empty.
        /// All output will be trimmed.
        /// </summary>
        string LocalizedName { get; }
        /// <summary>
        /// Fetch localized description. If not applicaple, return string.Empty.
        /// All output will be trimmed.
        /// </summary>
        string LocalizedDescription { get; }
        /// <summary>
        /// Fetch localized nickname. If not applicaple, return string.Empty.
        /// All output will be trimmed.
        /// </summary>
        string LocalizedNickname { get; }
        /// <summary>
        /// Fetch last save localization master's version. If not applicaple, return string.Empty.
        /// All output will be trimmed.
        /// </summary>
        string LastSaveLocalization { get; }
        /// <summary>
        /// Fetch and refresh appearance. Mainly add or refresh icon badge.
        /// </summary>
        void RefreshLocalizationAppearance();
    }
}
