// Stand-in for Valheim's TextReceiver (no engine here): a thing whose text the text entry window edits.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
