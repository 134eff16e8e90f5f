// The game's part of a run, played by the stand-in game under stubs/: the plug-in loaded as BepInEx loads it,
// two players, and four seconds of frames at 60 a second. "you" hold the Scratch key for a second looking away
// from the other player, let go, turn to look at them, hold it again and let go.
//
// Without arguments this is your machine: the echo value the game syncs for you is kept, frame by frame,
// in echoes.txt. With "other" this is the other player's machine: the values from echoes.txt reach your
// copy there, frame by frame, as the server would carry them.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BWScratch;
using UnityEngine;

bool otherMachine = args.Contains("other");
const string EchoFile = "echoes.txt";
int[] echoes = otherMachine ? File.ReadAllLines(EchoFile).Select(l => int.Parse(l, NumberStyles.HexNumber)).ToArray() : null;
using StreamWriter sent = otherMachine ? null : new StreamWriter(EchoFile);

var plugin = new ScratchPlugin();
plugin.Load();
PlayerCharacter you = Game.Spawn("you", 7, !otherMachine, Vector3.zero, Vector3.forward);
PlayerCharacter other = Game.Spawn("other", 12, otherMachine, new Vector3(0f, 0f, .7f), Vector3.forward);
PlayerCharacter local = otherMachine ? other : you;
Console.WriteLine((otherMachine ? "[game] the other player's machine: your moves come from " + EchoFile : "[game] your machine: you stand behind the other player, who has their back to you")
    + $"; {local.name} asleep: {local.sleeper.localIsSleeping}");

KeyCode key = plugin.Config.Bind("Keys", "Scratch", KeyCode.Quote, "").Value;
int frame = 0;
Phase("you hold the Scratch key, looking away from the other player", true, new Vector3(-1f, 0f, 0f));
Phase("you let go", false, new Vector3(-1f, 0f, 0f));
Phase("you turn to look at the other player and hold the key", true, Vector3.forward);
Phase("you let go", false, Vector3.forward);

void Phase(string what, bool hold, Vector3 look)
{
    Console.WriteLine($"[game] {what}");
    if (!otherMachine) Input.SetKey(key, hold);
    you.cameraTransform.forward = look;
    for (int i = 0; i < 60; i++, frame++)
    {
        if (otherMachine) you.playerNetworking.echoAmount = BitConverter.Int32BitsToSingle(frame < echoes.Length ? echoes[frame] : 0);
        Game.Frame();
        sent?.WriteLine(BitConverter.SingleToInt32Bits(you.playerNetworking.echoAmount).ToString("X8"));
        if (i is 0 or 19 or 39 or 59) Report();
    }
}

void Report()
{
    GameObject marker = GameObject.Find("BWScratchMarkerHand");
    Console.WriteLine($"[game] f{Time.frameCount,3} you: right hand {Hand(you.arms.rightHand)}, left hand {Hand(you.arms.leftHand)} | eyes: you {you.eyes.left}/{you.eyes.right}, other {other.eyes.left}/{other.eyes.right}"
        + $" | snatch sounds: you {you.playerAudio.snatchReactionSound.plays}, other {other.playerAudio.snatchReactionSound.plays} | {local.name} asleep: {local.sleeper.localIsSleeping}"
        + (marker != null && marker.activeSelf ? $" | markers: hand {marker.transform.position}, elbow {GameObject.Find("BWScratchMarkerElbow").transform.position}" : ""));
}

// Where a hand is, and whose bum it is on: the nearest surface, when within 5 cm.
string Hand(Transform hand)
{
    var (who, gap) = Game.Players.Select(p => (p.name, Game.BumGap(p, hand.position))).MinBy(x => x.Item2);
    return gap < .05f ? $"{hand.position} on {who}'s bum ({gap * 100f:+0.0;-0.0} cm off it)" : hand.position.ToString();
}
