/*
 * Holds a settable static callback for saving the configuration.
 */
using System;

namespace CertGuard.Core.Services
{
    /// <summary>AppServices 的静态助手（保存配置的回调）。</summary>
    public static class AppServicesHook
    {
        public static Action SaveConfig;
    }
}
