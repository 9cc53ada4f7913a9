// Stand-in for the game's own assembly (Assembly-CSharp), not the game: what the queue join, the
// room callbacks and the host behaviour's levers touch (the region selector, the loading screen,
// the card bars, silence), each doing the plainest thing its name says.
using UnityEngine;

// The region the player picked; a connect goes there.
public static class RegionSelector
{
    public static string region;
}

public partial class TimeHandler
{
    public float gameStartTime;
}

// A menu particle effect (the searching dots, the player names); it plays or it is stopped.
public class GeneralParticleSystem : MonoBehaviour
{
    public bool playing;

    public void Play() => playing = true;

    public void Stop() => playing = false;
}

// The "Searching..." overlay shown while a match is looked for.
public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen instance;
    public GeneralParticleSystem searchingSystem;
    public GeneralParticleSystem matchFoundSystem;
    public GeneralParticleSystem[] playerNamesSystem;
    public GameObject m_cancelText;
    // Read by name (reflection) where the overlay is cleared.
#pragma warning disable CS0414
    private bool m_isLoading;
#pragma warning restore CS0414

    private void Awake() => instance = this;

    public void StartLoading(bool playerReady = false)
    {
        m_isLoading = true;
        if (searchingSystem != null) searchingSystem.Play();
        if (m_cancelText != null) m_cancelText.SetActive(true);
    }
}

// One player's row of picked cards.
public class CardBar : MonoBehaviour { }

// The card bars, one per player, taken from the active bars under the handler at start.
public class CardBarHandler : MonoBehaviour
{
    public static CardBarHandler instance;
    public CardBar[] cardBars;

    private void Awake() => instance = this;

    private void Start() => cardBars = GetComponentsInChildren<CardBar>(false);
}

public partial class CharacterData
{
    public float silenceTime;
    public bool isSilenced;
}

// The silence mark over a player: it animates in while silenced and out when the silence ends.
public class CodeAnimation : MonoBehaviour
{
    public enum AnimationUse { None, In, Out }

    public bool isPlaying;
    public AnimationUse currentState;

    // Nothing animates here: the mark takes its end scale at once.
    public void PlayIn()
    {
        currentState = AnimationUse.In;
        transform.localScale = new Vector3(1f, 1f, 1f);
    }

    public void PlayOut()
    {
        currentState = AnimationUse.Out;
        transform.localScale = Vector3.zero;
    }
}

// Counts a player's silence down in game time and shows it.
public class SilenceHandler : MonoBehaviour
{
    public CodeAnimation codeAnim;
    private CharacterData data;

    private void Start() => data = GetComponent<CharacterData>();

    private void Update()
    {
        if (data == null) return;
        if (data.silenceTime > 0f)
        {
            data.silenceTime -= TimeHandler.deltaTime;
            if (data.isSilenced) return;
            data.isSilenced = true;
            if (codeAnim != null) codeAnim.PlayIn();
        }
        else if (data.isSilenced)
        {
            data.isSilenced = false;
            if (codeAnim != null) codeAnim.PlayOut();
        }
    }
}
