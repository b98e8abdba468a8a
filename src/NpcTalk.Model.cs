/*
 * Plain data holders for loaded conversations, with no methods: a Talk maps string keys to Node
 * objects, and each Node holds its text plus ordered lists of Answer and RavenLine entries.
 * AskTopic and Row are private to NpcTalk. Every collection field starts as an empty collection.
 */
using System;
using System.Collections.Generic;

namespace WeldaVex;

internal static partial class NpcTalk
{
    // One loaded conversation.
    internal sealed class Talk
    {
        public string Id = "";
        public string Base = "";
        public readonly Dictionary<string, Node> Nodes = new();
        public readonly Dictionary<string, bool> Leads = new();
        public readonly Dictionary<string, string> Alias = new();
    }

    internal sealed partial class Node
    {
        public string Id = "";
        public string Says = "";
        public readonly List<Answer> Answers = new();
        public readonly List<RavenLine> Ravens = new();
    }

    private sealed class AskTopic
    {
        public string Id;
        public Func<Player, string, bool> Fits;
        public bool Idle;
    }

    private sealed class Row
    {
        public uint Seed;
        public int Count;
        public long At;
        public string Kind = "";
        public string Key = "";
        public string Words = "";
    }

    // One thing the raven repeats, with the conditions under which it applies.
    internal sealed class RavenLine
    {
        public bool Aloud;
        public string Who = "any";
        public string Text = "";
        /// <summary>
        /// Unlike the collections in Talk and Node, this field is not readonly, so the whole list
        /// can be replaced.
        /// </summary>
        public List<Cond> When = new();
    }
}
