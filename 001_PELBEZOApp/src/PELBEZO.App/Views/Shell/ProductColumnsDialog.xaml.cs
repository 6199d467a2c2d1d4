namespace Pelbezo.App.Views.Shell {
    /// <summary>列布局（Key + 宽度 + 可见性 + 顺序）</summary>

    public sealed record ColumnLayout(string Key, double Width, bool Visible, int Order);
}
