/*
 * Plain data holders for a published piece. PublistItem identifies it by ID, hash, title and
 * extension. PublistItemDetails holds its musical metadata, using DryWetMidi's Tempo and
 * TimeSignature types, plus hashes for the MP3 and WAV audio.
 */
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;

namespace dalroren.glob
{
    public class PublistItem
    {
        public int ID { get; set; }
        public string Hash { get; set; }
        public string Title { get; set; }
        public string Ext { get; set; }
    }

    public class PublistItemDetails
    {
        public Tempo Tempo { get; set; }

        public TimeSignature TimeSignature { get; set; }

        public string No1KeyName { get; set; }

        public TimeSpan StartTime { get; set; }

        public List<string> Tonics { get; set; }

        public List<string> Sections { get; set; }

        public int Root { get; set; }

        public int Denominator { get; set; }

        public string MP3Hash { get; set; }
        public string WAVHash { get; set; }
    }
}
