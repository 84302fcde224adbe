/*
 * View-model enums: four log levels including Success, and a three-step document influence scale
 * from Lower to Higher.
 */
namespace BelbeTo.UI.WPF.ViewModels
{
    public enum LogLevel
    {
        Info,
        Success,
        Warning,
        Error
    }

    public enum DocumentInfluenceLevel
    {
        Lower,
        Normal,
        Higher
    }
}
