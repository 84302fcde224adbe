using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Windows;
using BelbeTo.UI.WPF;
using BelbeTo.UI.WPF.Models;
using BelbeTo.UI.WPF.Services;
using BelbeTo.Core;
using BelbeTo.Core.Models;
using BelbeTo.Core.Services;
using DocumentFormat.OpenXml.Packaging;
using MaterialDesignThemes.Wpf;
using System.Collections.Concurrent;

namespace BelbeTo.UI.WPF.ViewModels
{
    /// <summary>
    /// Unlike LogSeverity this has Success and no Debug, so values cannot be cast between the two
    /// enums.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// Lower, Normal and Higher have the underlying values 0, 1 and 2, so Normal is not the default
    /// value.
    /// </summary>
    public enum DocumentInfluenceLevel
    {
        Lower,
        Normal,
        Higher
    }
}
