// The world outside the flat: the front door's peephole with its view, the event manager with the
// door, the neighbours' wall and the radio as sockets, and the events: talking neighbours, the
// knocking neighbour after night noise, the party next door, the strange visitor and the radio.
using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// Expects an object named FrontDoor to exist already, and expects `game` to carry GameManager,
    /// EndingCutsceneController and GameOverController, because all of them are used below without
    /// null checks.
    /// </summary>
    private static void BuildWorld(FlatData data, GameObject game, Transform hud)
    {
        var door = GameObject.Find("FrontDoor");
        // The door socket sits 1.2 units along x from the door; events bound to the door socket
        // are placed there.
        var outside = Kit.Go("DoorSocket", door.transform, new Vector3(1.2f, 0, 0));
        var wall = Kit.Go("NeighborWall", null, new Vector3(-6.5f, 0, 0));
        var radio = Kit.Go("Radio", null, new Vector3(-3.5f, 0.9f, 4.3f));
        // Gives the event manager its data and one socket for each of the three socket types,
        // door, wall and radio.
        var events = game.AddComponent<EnvironmentEventManager>().Set("definition", data.Events).Set("sockets", new[]
        {
            new EnvironmentEventSocket { type = EnvironmentSocketType.Door, socket = outside.transform },
            new EnvironmentEventSocket { type = EnvironmentSocketType.NeighborWall, socket = wall.transform },
            new EnvironmentEventSocket { type = EnvironmentSocketType.Radio, socket = radio.transform }
        });
        // The radio's interact point sits 0.3 units in front of it and is tied to the same manager
        // and to the radio socket.
        radio.AddComponent<EnvironmentEventInteractPoint>().Set("manager", events).Set("socket", radio.transform)
            .Set("interactPoint", Point("RadioSwitch", radio.transform, new Vector3(0, 0, -0.3f), InteractionType.Default).GetComponent<InteractPoint>());

        // ---- the peephole ----
        var view = Kit.Group("PeepholeTap", hud);
        var eye = Kit.Go("PeepholeCamera", door.transform, new Vector3(0.2f, 1.6f, 0));
        var volume = Kit.Go("PeepholeVolume").AddComponent<Volume>();
        Kit.Text(view.transform, "PeepholeView", text: "Looking through the peephole");
        // The peephole shares the event manager and the door socket, so it looks at the spot where
        // door events play. Its camera brain is left null.
        door.AddComponent<Peephole>().Set("interactPoint", Point("Peephole", door.transform, new Vector3(-0.4f, 0.6f, 0.4f), InteractionType.Default).GetComponent<InteractPoint>())
            .Set("peepholeCamera", eye).Set("peepholeVolume", volume).Set("cameraBrain", null).Set("manager", events).Set("socket", outside.transform)
            .Set("interactionUI", view).Set("progressFill", Kit.Rect("TapFill", view.transform).gameObject.AddComponent<Image>())
            .Set("tapText", Kit.Text(view.transform, "Tap"));
        // worldPositionStays true keeps the socket's world position when it is parented to the
        // door.
        outside.transform.SetParent(door.transform, true);

        // All three controllers receive the same event manager instance, so they all see the same
        // events.
        game.GetComponent<GameManager>().Set("environmentEvents", events);
        game.GetComponent<EndingCutsceneController>().Set("environmentEvents", events);
        game.GetComponent<GameOverController>().Set("environmentEvents", events);
    }

    /// <summary>A neighbour: an actor that walks between points and talks when its bool is set.</summary>
    internal static DummyMovement Actor(string name, Transform parent)
    {
        // The animator sits on a child "Rig", so callers find it with GetComponentInChildren, not
        // GetComponent.
        var actor = Kit.Go(name, parent);
        var animator = Kit.Go("Rig", actor.transform).AddComponent<Animator>();
        animator.runtimeAnimatorController = FlatData.NeighbourController();
        var look = Kit.Go("Look", actor.transform);
        var head = Kit.Go("Head", look.transform);
        // Each actor gets exactly one species, a cat with head and face, and one outfit, a coat.
        look.AddComponent<SideCharacterAppearance>().Set("species", new[]
        {
            new SideCharacterAppearance.Species { name = "Cat", head = head, face = Kit.Go("Face", head.transform).AddComponent<MeshRenderer>() }
        }).Set("outfits", new[] { new SideCharacterAppearance.Costume { name = "Coat", body = Kit.Go("Coat", look.transform) } });
        look.AddComponent<SideCharacterFaceController>();
        // Returns the movement component, walking at speed 3, with the actor as its model and the
        // rig's animator.
        return actor.AddComponent<DummyMovement>().Set("speed", 3f).Set("model", actor.transform).Set("animator", animator);
    }

    /// <summary>Talking neighbours (or a party, or the knocking neighbour): each arrives, talks by the
    /// socket and leaves.</summary>
    internal static GameObject NeighboursPrefab<T>(string name, int count, string caption) where T : TalkingNeighborsEvent => World.Asset(name, go =>
    {
        Kit.Text(Kit.Rect("Caption", go.transform), "Sound", text: caption);
        // The nested Neighbor type is found by reflection with public and non-public flags. Its
        // fields are set with GetField without flags, so they have to be public instance fields.
        var neighbourType = typeof(TalkingNeighborsEvent).GetNestedType("Neighbor", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        // The array is created with the Neighbor element type so that it can be assigned to the
        // event's neighbors field.
        var neighbours = System.Array.CreateInstance(neighbourType, count);
        for (int i = 0; i < count; i++)
        {
            var neighbour = System.Activator.CreateInstance(neighbourType);
            neighbourType.GetField("movement").SetValue(neighbour, Actor("Neighbour" + i, go.transform));
            // Neighbour i arrives at (3, 0, i), talks at (0.5, 0, 0.8·i) and leaves at (3, 0, −i);
            // for i = 2 that is (3,0,2), (0.5,0,1.6) and (3,0,−2).
            neighbourType.GetField("arrivalPoint").SetValue(neighbour, Kit.Go("Arrive" + i, go.transform, new Vector3(3, 0, i)).transform);
            neighbourType.GetField("conversationPoint").SetValue(neighbour, Kit.Go("Talk" + i, go.transform, new Vector3(0.5f, 0, i * 0.8f)).transform);
            neighbourType.GetField("exitPoint").SetValue(neighbour, Kit.Go("Leave" + i, go.transform, new Vector3(3, 0, -i)).transform);
            neighbours.SetValue(neighbour, i);
        }
        go.AddComponent<T>().Set("neighbors", neighbours).Set("conversationSource", null).Set("doorNoiseOnStart", true);
        // Only the knocking neighbour gets animation events, placed on the first Animator found
        // under the asset.
        if (typeof(T) == typeof(KnockingNeighborEvent))
            go.GetComponentInChildren<Animator>().gameObject.AddComponent<KnockingNeighborAnimationEvents>();
    });

    internal static GameObject VisitorPrefab(GameObject pawMarks) => World.Asset("StrangeVisitor", go =>
    {
        var visitor = Actor("Visitor", go.transform);
        // The visitor knocks with a one-second gap, waits up to 60 seconds for the player, and has
        // the given paw marks prefab to spawn.
        go.AddComponent<SullivanNeighborEvent>().Set("movement", visitor).Set("animator", visitor.GetComponentInChildren<Animator>())
            .Set("face", visitor.GetComponentInChildren<SideCharacterFaceController>()).Set("arrivalPoint", Kit.Go("Arrive", go.transform, new Vector3(3, 0, 1)).transform)
            .Set("doorPoint", Kit.Go("Door", go.transform, new Vector3(0.4f, 0, 0)).transform).Set("exitPoint", Kit.Go("Leave", go.transform, new Vector3(3, 0, -1)).transform)
            .Set("pawMarksPrefab", pawMarks).Set("knockGap", 1f).Set("waitForPlayer", 60f).Set("singleKnock", null);
        // The animation events get a reference back to the visitor event so that the rig's events
        // can reach it.
        visitor.GetComponentInChildren<Animator>().gameObject.AddComponent<SullivanAnimationEvents>().Set("encounter", go.GetComponent<SullivanNeighborEvent>());
    });

    internal static GameObject RadioPrefab() => World.Asset("RadioPlaying", go =>
    {
        Kit.Text(Kit.Rect("Song", go.transform), "Song", text: "The radio plays");
        // The radio asset is only a song caption and an InteractiveEnvironmentEvent, with no
        // actors.
        go.AddComponent<InteractiveEnvironmentEvent>();
    });
}
