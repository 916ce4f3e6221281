using System.Collections.Generic;

namespace CertGuard.Core.Plugins
{
    /// <summary>
    /// 插件核心接口
    /// 
    /// 插件通过 IPluginContext 向主程序注册自定义命令。
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// 初始化插件，传入宿主上下文
        /// </summary>
        void Initialize(IPluginContext context);

        /// <summary>
        /// 插件被卸载/禁用时的清理
        /// </summary>
        void Shutdown();
    }

    /// <summary>
    /// 插件命令
    /// </summary>
    public interface IPluginCommand
    {
        /// <summary>
        /// 命令名或触发词，如 "filter"、"export-json"
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 命令描述，展示在插件面板上
        /// </summary>
        string Description { get; }

        /// <summary>
        /// 是否可以执行当前输入
        /// </summary>
        bool CanExecute(string query);

        /// <summary>
        /// 执行命令
        /// </summary>
        void Execute(string query);
    }

    /// <summary>
    /// 插件宿主上下文接口
    /// 
    /// 宿主通过此接口向插件提供日志、配置等能力。
    /// </summary>
    public interface IPluginContext
    {
        /// <summary>日志输出（插件作者可用来输出调试日志）</summary>
        void Log(string message);

        /// <summary>插件的数据/配置目录</summary>
        string ConfigDirectory { get; }

        /// <summary>注册一个自定义命令</summary>
        void RegisterCommand(IPluginCommand command);

        /// <summary>获取已注册的所有命令</summary>
        IEnumerable<IPluginCommand> GetCommands();
    }

    /// <summary>
    /// 插件元数据
    /// </summary>
    public interface IPluginMetadata
    {
        /// <summary>
        /// Members are get-only, so the implementer fixes these values and the host only reads
        /// them.
        /// </summary>
        string Id { get; }
        string Name { get; }
        string Description { get; }
        int Priority { get; }
    }
}
