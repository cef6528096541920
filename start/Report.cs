// What `screen` adds after the visible texts: the player's place, the interactables in reach and
// the one in focus, what is in the hand, the clock, happiness, money, status effects, the energy
// left when overtired, the trash lying about, what the phone, the computer and the messenger have
// selected, the corners of the unboxing game, the skills a job listing needs and the interview's
// arrows, shown and typed.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

/// <summary>
/// Writes the extra `screen` lines; Program subscribes Write to Host.ScreenReport, so it runs after
/// the visible texts are listed.
/// </summary>
public static class Report
{
    /// <summary>The name of the grid entry a phone page has selected.</summary>
    public static string Selected(Object page, string grid)
    {
        // Reads the page's fields by name through Serialized.Get, so the casts hold only while
        // those fields keep these types.
        var rows = (List<List<GameObject>>)Serialized.Get(page, grid);
        int row = (int)Serialized.Get(page, "_currentRow"), column = (int)Serialized.Get(page, "_currentCol");
        // Only the upper bounds are checked; for example, row 2 on a page with two rows gives
        // "nothing" instead of an index error.
        return row < rows.Count && column < rows[row].Count ? rows[row][column].name : "nothing";
    }

    /// <summary>The pictures shown in a panel, by their sprites' names (green ones marked as met).</summary>
    private static void Pictures(TextWriter output, string panel, string label)
    {
        var root = GameObject.Find(panel);
        if (root == null) return;
        // Leaves out the panel's own Image, disabled images and images without a sprite, so only
        // the pictures actually shown are named.
        var names = root.GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.gameObject != root && i.enabled && i.sprite != null)
            .Select(i => i.sprite.name + (i.color == Color.green ? " (known)" : "")).ToList();
        if (names.Count > 0) output.WriteLine("  " + label + ": " + string.Join(", ", names));
    }

    public static void Write(TextWriter output)
    {
        var vars = SceneVariables.Instance;
        // Without scene variables or a player nothing at all is written, not even the position
        // line.
        if (vars == null || vars.player == null) return;
        var p = vars.player.transform.position;
        output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  player at ({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z));
        var interact = vars.player.GetComponentInChildren<PlayerInteract>();
        if (interact != null)
        {
            var nearby = (List<TrackedInteractable>)Serialized.Get(interact, "nearby");
            var names = nearby.Where(n => n.interactableObj != null).Select(n =>
                n.interactableObj.name + (n == interact.objToInteract ? " (focus, " + Mathf.RoundToInt(100f * n.currentInteractPoints / Mathf.Max(0.01f, n.maxInteractPoints)) + "%)" : ""));
            output.WriteLine("  near: " + (nearby.Count > 0 ? string.Join(", ", names) : "nothing"));
        }
        var hands = vars.player.GetComponent<PlayerInteractActive>();
        // The held item is the first IPickupable component under the player that does not sit on
        // the player object itself. It is looked up only when the player has a
        // PlayerInteractActive.
        var held = hands != null ? vars.player.GetComponentsInChildren<IPickupable>().OfType<Component>().FirstOrDefault(c => c.gameObject != vars.player) : null;
        output.WriteLine("  hand: " + (held != null ? held.name : "empty"));
        var time = TimeManager.Instance;
        if (time != null)
            output.WriteLine($"  clock: day {time.currentDay}, month {time.currentMonth}, {time.currentHour:D2}:{time.currentMinute:D2}");
        // Money uses two decimals in the invariant culture, so 12.5 prints as 12.50 on any locale.
        output.WriteLine($"  happy points: {vars.happyPoints} of {vars.maxHappyPoints}; money: {vars.currentMoney.ToString("0.00", CultureInfo.InvariantCulture)}");
        var effects = GameManager.Instance != null ? GameManager.Instance.StatusEffects : null;
        if (effects != null)
        {
            var active = effects.State.Active.Select(e => e.Definition.title).ToList();
            output.WriteLine("  status: " + (active.Count > 0 ? string.Join(", ", active) : "none"));
        }
        var fatigue = Object.FindAnyObjectByType<FatigueManager>();
        if (fatigue != null && fatigue.IsOvertired)
            output.WriteLine($"  overtired: energy {Mathf.RoundToInt(fatigue.EnergyMinutes)} of {FatigueManager.MaxEnergyMinutes} min");
        // Clones keep their prefab name without the "(Clone)" suffix, so spawned trash reads like
        // its prefab.
        var mess = GameObject.FindGameObjectsWithTag("Trash").Select(t => string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.0}, {2:0.0}, {3:0.0})",
            t.name.Replace("(Clone)", ""), t.transform.position.x, t.transform.position.y, t.transform.position.z)).ToList();
        if (mess.Count > 0) output.WriteLine("  mess: " + string.Join(", ", mess));
        var phone = Object.FindAnyObjectByType<SmartPhone_Main>();
        // The phone selection is shown only while no app is open on it; the computer also has to
        // be open.
        if (phone != null && !(bool)Serialized.Get(phone, "_appOpen"))
            output.WriteLine("  phone: " + Selected(phone, "appsList") + " selected");
        var pc = Object.FindAnyObjectByType<PC_Main>();
        if (pc != null && pc.IsOpen && !(bool)Serialized.Get(pc, "_appOpen"))
            output.WriteLine("  computer: " + Selected(pc, "appsList") + " selected");
        var messenger = Object.FindAnyObjectByType<MessengerPrefab>();
        if (messenger != null)
            output.WriteLine("  messenger: " + Selected(messenger, "chatList") + ((bool)Serialized.Get(messenger, "_inChat") ? " open" : " selected"));
        var box = Object.FindAnyObjectByType<DeliveryBoxMiniGame>();
        if (box != null && (bool)Serialized.Get(box, "_isStarted"))
            output.WriteLine("  box corners: " + string.Join(" ", (List<int>)Serialized.Get(box, "pointsHP")) + "; at corner " + ((int)Serialized.Get(box, "_currentIndex") + 1)
                + ((int)Serialized.Get(box, "_goldenIndex") >= 0 ? "; golden corner " + ((int)Serialized.Get(box, "_goldenIndex") + 1) : ""));
        if (GameObject.Find("Learning") != null)
            output.WriteLine($"  wiki: learning {Mathf.FloorToInt(vars.wikiLearningProgress * 100f)}%; known skills: {vars.knownSkills.Count}");
        // Each panel is found by object name; a panel that is absent or shows no pictures writes
        // nothing.
        Pictures(output, "SkillGroup", "job needs");
        Pictures(output, "Arrows", "arrows");
        Pictures(output, "InputSlots", "typed");
        var peephole = Object.FindAnyObjectByType<Peephole>();
        if (peephole != null && peephole.IsViewing) output.WriteLine("  looking through the peephole");
        if (PauseController.Instance != null && PauseController.Instance.IsPaused) output.WriteLine("  paused");
    }
}
