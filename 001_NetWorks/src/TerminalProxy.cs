using System;

using System.Collections.Generic;

using System.Dynamic;


using System.Reflection;

using System.Windows;

using NetWorks.Controls;

using NetWorks.Services;



namespace NetWorks

{
    /// <summary>

    /// 动态代理类，用于在编译时屏蔽诸如 TerminalControl 缺失 AppendText 等问题。

    /// </summary>

    public class TerminalProxy : DynamicObject

    {

        private readonly Queue<string> _pendingCommands = new Queue<string>();
        /// <summary>
        /// Each entry keeps the arguments of one RunInDedicatedTab call so it can be replayed
        /// unchanged.
        /// </summary>
        private readonly Queue<(string cmd, string title, bool elevated)> _pendingDedicatedTabs = new Queue<(string, string, bool)>();
        private readonly System.Collections.ArrayList _dummySessions = new System.Collections.ArrayList();
        private readonly System.Dynamic.ExpandoObject _dummyTabSessions = new System.Dynamic.ExpandoObject(); // 主要用来封包访问 TabSessions等拓展集合
        /// <summary>
        /// SelectedItem is set to null here so that code reading TabSessions.SelectedItem before a
        /// terminal exists gets null rather than a binder error.
        /// </summary>
        public TerminalProxy()
        {
            ((dynamic)_dummyTabSessions).SelectedItem = null;
        }

        private object _realTerminal;



        /// <summary>
        /// Text written while no terminal is attached is dropped, not queued, and errors thrown by
        /// the terminal are swallowed.
        /// </summary>
        public void AppendText(string text, System.Windows.Media.Brush? brush = null)

        {

            

            if (this.RealTerminal != null)

            {

                try

                {
                    ((dynamic)this.RealTerminal).AppendText(text, brush);

                }

                catch { }

            }

        }

        public object? RealTerminal 
        {
            get => _realTerminal;
            set
            {
                // Assigning null only detaches the terminal; later commands and tab requests are
                // queued again until the next non-null assignment.
                _realTerminal = value;
                if (_realTerminal != null)
                {
                    // Pending commands are flushed before pending tabs, each in arrival order; a
                    // command whose forwarding throws is discarded.
                    while (_pendingCommands.Count > 0)
                    {
                        var cmd = _pendingCommands.Dequeue();
                        try { ((dynamic)_realTerminal).InjectCommand(cmd); } catch { }
                    }
                    while (_pendingDedicatedTabs.Count > 0)
                    {
                        var item = _pendingDedicatedTabs.Dequeue();
                        RunInDedicatedTabNow(item.cmd, item.title, item.elevated);
                    }
                }
            }
        }

        public void InjectCommand(string cmd)
        {
            if (_realTerminal != null)
            {
                try
                {
                    ((dynamic)_realTerminal).InjectCommand(cmd);
                }
                catch { }
            }
            else
            {
                _pendingCommands.Enqueue(cmd);
            }
        }

        /// <summary>
        /// 在壳层面自动创建一个新的PowerShell Tab并执行特定命令，跟随全局可能的管理员UAC适配。
        /// </summary>
        public void RunInDedicatedTab(string cmd, string title, bool elevated = false)
        {
            if (_realTerminal != null)
            {
                RunInDedicatedTabNow(cmd, title, elevated);
            }
            else
            {
                _pendingDedicatedTabs.Enqueue((cmd, title, elevated));
            }
        }

        /// <summary>
        /// Requires _realTerminal to be non-null, which both callers check or set first. Failures
        /// are logged instead of thrown, so one bad request does not stop the flush loop in the
        /// setter.
        /// </summary>
        private void RunInDedicatedTabNow(string cmd, string title, bool elevated)
        {

            try

            {

                dynamic terminal = _realTerminal!;
                // The tab returned by AddLocalTab receives the command; a null tab means the
                // command is skipped without a log entry.
                var newTab = terminal.AddLocalTab(title, elevated);

                if (newTab != null)

                {

                    // 为了保证命令执行的稳定性和容错性，此处下发脚本命令加上回车执行

                    newTab.InjectInput(cmd + "\r");

                }

            }

            catch (Exception ex)

            {

                LogService.Instance.WriteLogAsync("TerminalProxy.RunInDedicatedTabNow failed: " + ex.Message, LogLevel.ERROR);

            }

        }



        /// <summary>

        /// 暴露动态字典集（如果真实终端缺失此属性返回空安全值）
        /// </summary>

        public System.Collections.IList Sessions

        {

            get 

            { 

                // Only a UnifiedTerminalControl supplies real sessions; any other attached object
                // still gets the shared empty list, the same instance on every call.
                if (RealTerminal is UnifiedTerminalControl t)

                {
                    return t.Sessions;
                }

                return _dummySessions;

            }

        }



        /// <summary>
        /// 获取底层的 TabSessions 多维结构记录
        /// </summary>
        public object TabSessions
        {
            get 
            { 
                if (RealTerminal is UnifiedTerminalControl t)
                {
                    return t.TabSessions;
                }
                return _dummyTabSessions;
            }
        }

        public void AddToHistory(string cmd)

        {

            if (this.RealTerminal != null)

            {

                try

                {

                    ((dynamic)this.RealTerminal).AddToHistory(cmd);

                }

                catch { }

            }

        }



        /// <summary>
        /// Returns null both when no terminal is attached and when the forwarded call throws, so
        /// callers cannot tell either case from a genuine null result.
        /// </summary>
        public object? FindSessionByTitle(string title)

        {

            if (this.RealTerminal != null)

            {

                try

                {

                    return ((dynamic)this.RealTerminal).FindSessionByTitle(title);

                }

                catch { }

            }

            return null;

        }



        public object? AddShellTab(object shell, string title)

        {

            if (this.RealTerminal != null)

            {

                try

                {

                    return ((dynamic)this.RealTerminal).AddShellTab(shell, title);

                }

                catch { }

            }

            return null;

        }



        public override bool TryGetMember(GetMemberBinder binder, out object? result)

        {

            if (this.RealTerminal != null)

            {

                try

                {

                    // Only public properties are matched by name. When none matches or no terminal
                    // is attached, the base call returns false and the runtime binder raises its
                    // usual missing-member error.
                    var prop = this.RealTerminal.GetType().GetProperty(binder.Name);

                    if (prop != null)

                    {

                        result = prop.GetValue(this.RealTerminal);

                        return true;

                    }

                }

                catch { }

            }

            return base.TryGetMember(binder, out result);

        }



        public override bool TrySetMember(SetMemberBinder binder, object? value)

        {

            if (this.RealTerminal != null)

            {

                try

                {

                    var prop = this.RealTerminal.GetType().GetProperty(binder.Name);

                    // Read-only properties also fall through to the base, so assignments to them
                    // fail at the call site.
                    if (prop != null && prop.CanWrite)

                    {

                        prop.SetValue(this.RealTerminal, value);

                        return true;

                    }

                }

                catch { }

            }

            return base.TrySetMember(binder, value);

        }



        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)

        {

            if (this.RealTerminal != null)

            {

                try

                {

                    var method = this.RealTerminal.GetType().GetMethod(binder.Name);

                    if (method != null)

                    {

                        result = method.Invoke(this.RealTerminal, args);

                        return true;

                    }

                }

                catch { }

            }

            // Unlike property access, an unknown method call always succeeds and yields null. This
            // happens when the terminal is missing, when it has no such public method, or when the
            // invoked method throws.
            result = null;

            return true;

        }

    }

}
