/* Stand-in for the game: the service locator and the services the game keeps across scenes (music, sound player,
   button-prompt glyphs, achievements, save data, the modal panel), analytics, the player's input actions, the
   FetchComponent extension, and the namespaces the mod imports that hold nothing it uses. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class ServiceLocator
{
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static void RegisterService<T>(T service) where T : class { services[typeof(T)] = service; }

    // A service whose object was destroyed counts as absent.
    public static T GetService<T>() where T : class
    {
        if (!services.TryGetValue(typeof(T), out object service) || service is UnityEngine.Object o && !o) return null;
        return (T)service;
    }
}

public static class GameObjectExtensions
{
    // The component of that type on the object, added when it has none.
    public static T FetchComponent<T>(this GameObject go) where T : Component
    {
        T component = go.GetComponent<T>();
        return component != null ? component : go.AddComponent<T>();
    }
}

// The stand-in has no sounds: the bank knows none, so nothing plays.
public class SoundPlayer : MonoBehaviour
{
    public SoundBank soundBank = new SoundBank();

    public AudioPlayer PlaySoundEffect(string soundRef, float volume, Vector3 position, SoundEffectVariations.MaterialType material, Transform parent, float pitch) => null;
}

public class SoundBank
{
    public SoundEffectInstance GetSoundEffect(string soundRef) => null;
}

public class SoundEffectInstance
{
    public float spatialBlend = 1f;
    public float cooldown;
}

public class AudioPlayer
{
    public AudioSource source;
    public float defaultPitch = 1f;
}

public static class SoundEffectVariations
{
    public enum MaterialType { Default }
}

public class PCIconsScriptableObject : ScriptableObject
{
    public InControl.Mouse[] buttons = { InControl.Mouse.LeftButton, InControl.Mouse.RightButton, InControl.Mouse.MiddleButton };

    public bool TryGetValue(InControl.Mouse button, ref int index)
    {
        int found = Array.IndexOf(buttons, button);
        if (found < 0) return false;
        index = found;
        return true;
    }
}

namespace Landfall.TABS
{
    public class SongInstance
    {
        public string songRef;
    }

    public class MusicHandler : MonoBehaviour
    {
        public Dictionary<string, AudioClip> m_songs = new Dictionary<string, AudioClip>();
        [SerializeField] private SongInstance m_currentSong;
        [SerializeField] private AudioSource[] sources;
        public int mainAudioSourceID;

        internal void Init()
        {
            sources = new[] { gameObject.AddComponent<AudioSource>(), gameObject.AddComponent<AudioSource>() };
            m_songs["Misc/Menumusic"] = new AudioClip { name = "Menumusic", length = 60f };
        }

        // Starts the menu song unless it already plays.
        public void PlayMenuMusic()
        {
            if (m_currentSong != null && m_currentSong.songRef == "Misc/Menumusic") return;
            m_currentSong = new SongInstance { songRef = "Misc/Menumusic" };
            AudioSource source = sources[mainAudioSourceID];
            source.clip = m_songs["Misc/Menumusic"];
            source.volume = 1f;
            source.Play();
        }
    }

    public class GlyphService : MonoBehaviour
    {
        [SerializeField] private PCIconsScriptableObject m_pcIcons;

        internal void Init() { m_pcIcons = ScriptableObject.CreateInstance<PCIconsScriptableObject>(); }
    }

    public class AchievementService : MonoBehaviour
    {
        public readonly List<string> Unlocked = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnlockAchievement(string key) { if (!Unlocked.Contains(key)) Unlocked.Add(key); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnlockAchievement(string key, int progress) { if (progress > 0) UnlockAchievement(key); }
    }

    public static class TABSAnalytics
    {
        public static int BattlesReported;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CampaignBattleEnded(TABSCampaignLevelAsset level, bool won) { BattlesReported++; }
    }

    // A yes/no question over everything else.
    public class ModalPanel : MonoBehaviour
    {
        GameObject panel;
        TextMeshProUGUI title, body;
        UnityAction yes, no;

        internal void Init()
        {
            Transform canvas = new GameObject("ModalCanvas", typeof(RectTransform), typeof(Canvas)).transform;
            canvas.SetParent(transform, false);
            canvas.GetComponent<Canvas>().sortingOrder = 1000;
            panel = GameScenes.Rect("ModalPanel", canvas).gameObject;
            title = GameScenes.Text(panel.transform, "Title", "");
            body = GameScenes.Text(panel.transform, "Text", "");
            GameScenes.MenuButton(panel.transform, "YesButton", "MODAL_YES").onClick.AddListener(() => Answer(yes));
            GameScenes.MenuButton(panel.transform, "NoButton", "MODAL_NO").onClick.AddListener(() => Answer(no));
            panel.SetActive(false);
        }

        public void Choice(string question, string text, UnityAction yesAction, UnityAction noAction)
        {
            title.text = question;
            body.text = text;
            yes = yesAction;
            no = noAction;
            panel.SetActive(true);
        }

        void Answer(UnityAction action)
        {
            panel.SetActive(false);
            action?.Invoke();
        }
    }

    // The game's own save data, as far as secrets go.
    public class SaveLoaderService : Landfall.TABS.Workshop.ISaveLoaderService
    {
        public readonly HashSet<string> UnlockedSecrets = new HashSet<string>();
        public bool HasUnlockedSecret(string key) => UnlockedSecrets.Contains(key);
    }

    // The services made once and kept across scenes.
    internal static class GameServices
    {
        internal static void Ensure()
        {
            GameContent.Build();
            if (ServiceLocator.GetService<MusicHandler>() != null) return;
            var go = new GameObject("GameServices");
            UnityEngine.Object.DontDestroyOnLoad(go);
            MusicHandler music = go.AddComponent<MusicHandler>();
            music.Init();
            GlyphService glyphs = go.AddComponent<GlyphService>();
            glyphs.Init();
            ModalPanel modal = go.AddComponent<ModalPanel>();
            modal.Init();
            ServiceLocator.RegisterService(music);
            ServiceLocator.RegisterService(glyphs);
            ServiceLocator.RegisterService(modal);
            ServiceLocator.RegisterService(go.AddComponent<SoundPlayer>());
            ServiceLocator.RegisterService(go.AddComponent<AchievementService>());
            ServiceLocator.RegisterService<Landfall.TABS.Workshop.ISaveLoaderService>(new SaveLoaderService());
            Landfall.TABS_Input.PlayerActions.Instance = new Landfall.TABS_Input.PlayerActions();
            Unity.Entities.World.Active = new Unity.Entities.World();
            Unity.Entities.World.Active.CreateManager<Landfall.TABS.AI.Systems.TeamSystem>();
        }
    }
}

namespace Landfall.TABS.Workshop
{
    public interface ISaveLoaderService
    {
        bool HasUnlockedSecret(string key);
    }
}

namespace Landfall.TABS_Input
{
    public class PlayerActions
    {
        public static PlayerActions Instance;
        public InControl.PlayerAction m_back = new InControl.PlayerAction("Back", KeyCode.Escape);
        public InControl.PlayerAction m_uiLeft = new InControl.PlayerAction("UI Left", KeyCode.LeftArrow);
        public InControl.PlayerAction m_uiRight = new InControl.PlayerAction("UI Right", KeyCode.RightArrow);
    }
}

// Namespaces the mod imports without using anything from them.
namespace Landfall.TABS.AbilitySystem { internal static class Namespace { } }
namespace Landfall.TABS.AssetCreation { internal static class Namespace { } }
namespace Landfall.TABS.GameLogic { internal static class Namespace { } }
namespace Laundry.InputDevices { internal static class Namespace { } }
namespace Deity.UI { internal static class Namespace { } }
