// Stand-in for Valheim's Console (no engine here): the F5 console, a Terminal that prints "[console] ...".
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    protected virtual void Awake() { instance = this; InitTerminal(); }
    protected virtual void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public void Print(string text) { AddString(text); }
}
