/*
 * Holds serializable mission progress and a read-only message value. The runtime snapshot keeps
 * the ids of completed objectives, fired events, spawned waves and shown messages, plus named
 * evacuation counters kept as id and value pairs.
 */
using System;
using System.Collections.Generic;

namespace ArchBattle
{
    [Serializable]
    public sealed class MissionCounterSnapshot
    {
        public string Id = string.Empty;
        public int Value;
    }

    [Serializable]
    public sealed class GenericMissionRuntimeSnapshot
    {
        public string MissionId = string.Empty;
        public List<string> CompletedObjectives = new List<string>();
        public List<string> FiredEvents = new List<string>();
        public List<string> SpawnedWaves = new List<string>();
        public List<string> ShownMessages = new List<string>();
        public List<MissionCounterSnapshot> EvacuationCounters = new List<MissionCounterSnapshot>();
    }

    public readonly struct MissionRuntimeNotice
    {
        public readonly string CharacterReference;
        public readonly string German;
        public readonly string English;
        public readonly int Priority;
        public readonly MissionSpeakerSide SpeakerSide;
        public readonly bool HasSpeaker;

        /// <summary>
        /// Null texts and a null character reference become empty strings. A notice has no speaker
        /// unless hasSpeaker is passed as true.
        /// </summary>
        public MissionRuntimeNotice(string characterReference, string german, string english, int priority,
            MissionSpeakerSide speakerSide = MissionSpeakerSide.Alliance, bool hasSpeaker = false)
        {
            CharacterReference = characterReference ?? string.Empty;
            German = german ?? string.Empty;
            English = english ?? string.Empty;
            Priority = priority;
            SpeakerSide = speakerSide;
            HasSpeaker = hasSpeaker;
        }
    }
}
