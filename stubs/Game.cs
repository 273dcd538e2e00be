// Stand-in for the game's own classes that the plug-in uses: the passport (its cosmetics screen), the
// cosmetics, what the local player wears, the characters and the spawn poof, named in the game's style.
// Only the members that the plug-in and the example call are here; the poof draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum CosmeticType { Skin, Eyes, Hat, Outfit }

public class CosmeticOption
{
    public string name;
    public bool unlocked = true;
}

/// <summary>The game's cosmetics: one list of options per CosmeticType.</summary>
public class Customization : MonoBehaviour
{
    public static Customization instance;
    public CosmeticOption[][] options;
}

/// <summary>What a player wears: an index into the option list of each CosmeticType.</summary>
public class PlayerData
{
    public int[] cosmetics = new int[4];
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> allCharacters = new List<Character>();
    public int actorNumber;
    public PlayerData data = new PlayerData();
}

public static class PoofSpawner
{
    /// <summary>Where each poof played, read by the host.</summary>
    public static readonly List<Vector3> spawned = new List<Vector3>();

    public static void SpawnPoof(Vector3 position) => spawned.Add(position);
}

public class PassportButton : MonoBehaviour
{
    public Image border, icon, lockedIcon;
}

public class PassportManager : MonoBehaviour
{
    public static PassportManager instance;
    public bool isOpen;
    public PassportButton[] buttons;
    public GameObject uiObject;
    public TextMeshProUGUI nameText;
    public Color activeBorderColor = new Color(1f, 0.6f, 0.1f);
    public Color inactiveBorderColor = new Color(0.4f, 0.35f, 0.3f);

    /// <summary>What a click on one of the passport's cosmetic buttons calls: the local player now wears that option.</summary>
    public void SetOption(CosmeticType type, int index)
    {
        Character.localCharacter.data.cosmetics[(int)type] = index;
    }
}

namespace Stubs
{
    /// <summary>Loads the game's scene: cosmetics, two players' characters and the passport.</summary>
    public static class GameScene
    {
        public static void Load()
        {
            Engine.Unload();
            PoofSpawner.spawned.Clear();
            var game = new GameObject("Game", typeof(Customization));
            var cust = Customization.instance = game.GetComponent<Customization>();
            cust.options = new[] { new[] { "Pale", "Tan", "Dark" }, new[] { "Round", "Sleepy", "Wide" }, new[] { "None", "Cap", "Crown" }, new[] { "Plain", "Striped", "Coat" } }
                .Select(names => names.Select(n => new CosmeticOption { name = n, unlocked = n != "Crown" }).ToArray()).ToArray();

            Character.allCharacters.Clear();
            for (int n = 1; n <= 2; n++)
            {
                var c = new GameObject("Player" + n).AddComponent<Character>();
                c.actorNumber = n;
                c.transform.position = new Vector3(3f * (n - 1), 0f, 0f);
                Character.allCharacters.Add(c);
            }
            Character.localCharacter = Character.allCharacters[0];

            var pm = PassportManager.instance = game.AddComponent<PassportManager>();
            pm.uiObject = new GameObject("PassportUI");
            var page = Child(Child(Child(pm.uiObject.transform, "Canvas", typeof(Canvas)), "Panel"), "Panel");
            Child(page, "BG", typeof(Image)).GetComponent<Image>().color = new Color(0.93f, 0.88f, 0.75f, 0.9f);
            pm.nameText = Child(page, "Name", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            var content = Child(Child(page, "Scroll", typeof(Mask)), "Content");
            var buttons = new List<PassportButton>();
            foreach (CosmeticType type in Enum.GetValues(typeof(CosmeticType)))
                for (int i = 0; i < cust.options[(int)type].Length; i++)
                {
                    var option = cust.options[(int)type][i];
                    var go = Child(content, option.name, typeof(Button), typeof(PassportButton)).gameObject;
                    var pb = go.GetComponent<PassportButton>();
                    pb.border = Child(go.transform, "Border", typeof(Image)).GetComponent<Image>();
                    pb.icon = Child(go.transform, "Icon", typeof(Image)).GetComponent<Image>();
                    pb.lockedIcon = Child(go.transform, "Locked", typeof(Image)).GetComponent<Image>();
                    pb.lockedIcon.gameObject.SetActive(!option.unlocked);
                    int index = i;
                    go.GetComponent<Button>().onClick.AddListener(() => { if (option.unlocked) pm.SetOption(type, index); });
                    buttons.Add(pb);
                }
            pm.buttons = buttons.ToArray();
            SetPassportOpen(false);
        }

        public static void SetPassportOpen(bool open)
        {
            PassportManager.instance.isOpen = open;
            PassportManager.instance.uiObject.SetActive(open);
        }

        private static Transform Child(Transform parent, string name, params Type[] components)
        {
            var go = new GameObject(name, components.Append(typeof(RectTransform)).ToArray());
            go.transform.SetParent(parent, false);
            return go.transform;
        }
    }
}
