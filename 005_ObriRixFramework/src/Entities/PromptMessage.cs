namespace ObriRix.Entities
{
    /// <summary>
    /// 输入提示框消息；关闭时以 (是否确认, 输入内容) 调用 ClosedAction
    /// </summary>
    public class PromptMessage
    {
        public string Header { get; set; }

        public string Content { get; set; }

        public Func<bool?, string, Task> ClosedAction { get; set; }
    }
}
