// Stand-in for Valheim's GuidePoint (no engine here): a place in the world whose text the raven comes to tell.
using UnityEngine;

public class GuidePoint : MonoBehaviour
{
    public Raven.RavenText m_text = new Raven.RavenText();

    private void Start()
    {
        m_text.m_static = true;
        m_text.m_guidePoint = this;
        Raven.RegisterStaticText(m_text);
    }
    private void OnDestroy() { Raven.UnregisterStaticText(m_text); }
}
