/*
 * Lazily created singleton that plays looping clips from Resources/Audio through the AudioSource
 * on the scene object named SoundManager.
 */
using UnityEngine;


public class SoundManager
{
    private static SoundManager m_Instance;
    public static SoundManager Instance
    {
        get
        {
            if (m_Instance == null)
            {
                m_Instance = new SoundManager();
            }
            return m_Instance;
        }
    }

    private AudioSource m_AudioSource;
    /// <summary>
    /// Must be called before PlaySound, which uses the AudioSource cached here.
    /// </summary>
    public void Init()
    {
        m_AudioSource = GameObject.Find("SoundManager").GetComponent<AudioSource>();
    }
    public void PlaySound(string name)
    {
        AudioClip audioClip = Resources.Load<AudioClip>("Audio/" + name);
        // A clip that fails to load is ignored silently, leaving any current clip playing.
        if (audioClip != null)
        {
            m_AudioSource.clip = audioClip;
            m_AudioSource.Play();
            m_AudioSource.loop = true;
        }
    }
}
