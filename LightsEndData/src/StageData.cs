/*
 * Loads a stage from two sources: map layout (dimensions, edge portals, top and bottom doors)
 * through content-pipeline readers, and a line-based script file parsed straight from disk.
 * StageData.Read walks the file one character at a time, builds lines and hands each to
 * ProcessLine, which acts on the header words Begin, Intro, Shared and Trigger. Begin and Trigger
 * pass the same BinaryReader to a sub-parser that consumes lines until it meets another header,
 * then rewinds the stream so the outer loop sees that header again. Scene bodies are read by
 * SceneData.Read from the reader's current position, so every parser shares one stream position.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.IO;

namespace LightsEndData
{
    /// <summary>
    /// Read as a name followed by two 32-bit ints, Start then End.
    /// </summary>
    public class PortalData
    {
        public string Name;
        public int Start;
        public int End;

        public class PortalDataReader : ContentTypeReader<PortalData>
        {
            protected override PortalData Read(ContentReader input, PortalData existingInstance)
            {
                PortalData data = existingInstance;
                if (data == null)
                {
                    data = new PortalData();
                }

                data.Name = input.ReadString();
                data.Start = input.ReadInt32();
                data.End = input.ReadInt32();

                return data;
            }
        }
    }

    /// <summary>
    /// Read in the order name, LeftPoint, RightX.
    /// </summary>
    public class DoorData
    {
        public string Name;
        public Point LeftPoint;
        public int RightX;


        public class DoorDataReader : ContentTypeReader<DoorData>
        {
            protected override DoorData Read(ContentReader input, DoorData existingInstance)
            {
                DoorData data = existingInstance;
                if (data == null)
                {
                    data = new DoorData();
                }

                data.Name = input.ReadString();
                data.LeftPoint = input.ReadObject<Point>();
                data.RightX = input.ReadInt32();

                return data;
            }
        }
    }

    public class MapData
    {
        public Point Dimensions;
        public List<PortalData> TopPortals = new List<PortalData>();
        public List<PortalData> BottomPortals = new List<PortalData>();
        public List<PortalData> LeftPortals = new List<PortalData>();
        public List<PortalData> RightPortals = new List<PortalData>();
        public List<DoorData> TopDoors = new List<DoorData>();
        public List<DoorData> BottomDoors = new List<DoorData>();

        public class MapDataReader : ContentTypeReader<MapData>
        {
            protected override MapData Read(ContentReader input, MapData existingInstance)
            {
                MapData data = existingInstance;
                if (data == null)
                {
                    data = new MapData();
                }

                // Lists are read in a fixed order: top, bottom, left and right portals, then top
                // and bottom doors, and the writer must match it; AddRange appends, so a reused
                // instance accumulates entries.
                data.Dimensions = input.ReadObject<Point>();
                data.TopPortals.AddRange(input.ReadObject<List<PortalData>>());
                data.BottomPortals.AddRange(input.ReadObject<List<PortalData>>());
                data.LeftPortals.AddRange(input.ReadObject<List<PortalData>>());
                data.RightPortals.AddRange(input.ReadObject<List<PortalData>>());
                data.TopDoors.AddRange(input.ReadObject<List<DoorData>>());
                data.BottomDoors.AddRange(input.ReadObject<List<DoorData>>());

                return data;
            }
        }
    }

    /// <summary>
    /// A scene keyed to a name, with an optional condition word; Condition stays empty when the
    /// header line has one word, and MyScene stays null for '*' entries.
    /// </summary>
    public class InteractionEntry
    {
        public string CharacterName;
        public string Condition = "";
        public SceneData MyScene;
    }

    public class DefaultEntry
    {
        public string Condition = "";
        public SceneData MyScene;
    }

    /// <summary>
    /// Collects the scene entries of one Begin block; the list an entry lands in depends on the
    /// prefix or keyword of its header word.
    /// </summary>
    public class CharacterStageEntry
    {
        public string CharacterName;
        public List<InteractionEntry> InteractionEntries = new List<InteractionEntry>();
        public List<InteractionEntry> PropInteractionEntries = new List<InteractionEntry>();
        public List<DefaultEntry> DefaultScenes = new List<DefaultEntry>();
        public List<DefaultEntry> DefaultReceiveScenes = new List<DefaultEntry>();

        /// <summary>
        /// Returns false when the line starts a new top-level block, telling Read to stop; it
        /// returns true otherwise, including for blank lines and for lines matching no prefix,
        /// which are dropped.
        /// </summary>
        private bool ProcessLine(ref string readLine, ref BinaryReader reader)
        {
            // Only the first two space-separated words are used: the prefix or keyword and an
            // optional condition. Double spaces make empty words, so ">Guard  flag" yields an
            // empty condition.
            string[] splitStrs = readLine.Split(' ');

            if (splitStrs.Length == 0 || splitStrs[0] == "")
            {
                return true;
            }

            if (splitStrs[0] == "Begin" || splitStrs[0] == "Shared" || splitStrs[0] == "Trigger")
            {
                // Seeks back over the line's UTF-8 bytes plus its "\n" and one more byte, so the
                // outer loop re-reads the header; this assumes a "\r\n" ending, and a "\n"-only
                // file would land one byte early.
                reader.BaseStream.Position -= System.Text.Encoding.UTF8.GetByteCount(readLine) + 2;
                return false;
            }

            // Both Default keywords are tested before the general '>' branch, which would
            // otherwise take them as an interaction with the character named "Default" or
            // "DefaultGive". '>Default' fills DefaultReceiveScenes and '>DefaultGive' fills
            // DefaultScenes.
            if (splitStrs[0] == ">Default")
            {
                DefaultEntry defaultEntry = new DefaultEntry();
                defaultEntry.MyScene = SceneData.Read(ref reader);
                if (splitStrs.Length > 1)
                {
                    defaultEntry.Condition = splitStrs[1];
                }
                DefaultReceiveScenes.Add(defaultEntry);
            }
            else if (splitStrs[0] == ">DefaultGive")
            {
                DefaultEntry defaultEntry = new DefaultEntry();
                defaultEntry.MyScene = SceneData.Read(ref reader);
                if (splitStrs.Length > 1)
                {
                    defaultEntry.Condition = splitStrs[1];
                }
                DefaultScenes.Add(defaultEntry);
            }
            else if (splitStrs[0][0] == '>')
            {
                InteractionEntry interactionEntry = new InteractionEntry();
                interactionEntry.CharacterName = splitStrs[0].Substring(1);
                interactionEntry.MyScene = SceneData.Read(ref reader);
                if (splitStrs.Length > 1)
                {
                    interactionEntry.Condition = splitStrs[1];
                }
                InteractionEntries.Add(interactionEntry);
            }
            else if (splitStrs[0][0] == ']')
            {
                InteractionEntry interactionEntry = new InteractionEntry();
                interactionEntry.CharacterName = splitStrs[0].Substring(1);
                interactionEntry.MyScene = SceneData.Read(ref reader);
                if (splitStrs.Length > 1)
                {
                    interactionEntry.Condition = splitStrs[1];
                }
                PropInteractionEntries.Add(interactionEntry);
            }
            else if (splitStrs[0][0] == '*')
            {
                InteractionEntry interactionEntry = new InteractionEntry();
                interactionEntry.CharacterName = splitStrs[0].Substring(1);
                if (splitStrs.Length > 1)
                {
                    interactionEntry.Condition = splitStrs[1];
                }
                InteractionEntries.Add(interactionEntry);
            }

            return true;
        }

        /// <summary>
        /// Consumes lines from the shared reader until a header line or the end of the stream; on a
        /// header the stream has already been rewound, so the caller reads that header next.
        /// </summary>
        public static CharacterStageEntry Read(ref BinaryReader reader)
        {
            CharacterStageEntry data = new CharacterStageEntry();

            string readLine = "";
            while (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                // ReadChar decodes one character; '\r' is dropped so that '\r\n' and '\n' endings
                // give the same line text, and '\n' closes the line.
                char nextChar = reader.ReadChar();
                if (nextChar == '\n')
                {
                    if (!data.ProcessLine(ref readLine, ref reader))
                    {
                        return data;
                    }
                    readLine = "";
                }
                else if (nextChar != '\r')
                {
                    readLine += nextChar;
                }
            }
            // A final line with no trailing newline is still processed.
            if (readLine != "")
            {
                data.ProcessLine(ref readLine, ref reader);
            }

            return data;
        }
    }

    /// <summary>
    /// Same line protocol as CharacterStageEntry but with two kinds: '&gt;Default' goes into
    /// DefaultScenes and '&gt;Name' into InteractionEntries; ']' and '*' lines match nothing and
    /// are dropped.
    /// </summary>
    public class TriggerStageEntry
    {
        public string TriggerName;
        public List<InteractionEntry> InteractionEntries = new List<InteractionEntry>();
        public List<DefaultEntry> DefaultScenes = new List<DefaultEntry>();

        private bool ProcessLine(ref string readLine, ref BinaryReader reader)
        {
            string[] splitStrs = readLine.Split(' ');

            if (splitStrs.Length == 0 || splitStrs[0] == "")
            {
                return true;
            }

            if (splitStrs[0] == "Begin" || splitStrs[0] == "Shared" || splitStrs[0] == "Trigger")
            {
                // Rewinds over the header line as CharacterStageEntry.ProcessLine does, so that
                // StageData.Read sees it next.
                reader.BaseStream.Position -= System.Text.Encoding.UTF8.GetByteCount(readLine) + 2;
                return false;
            }

            // Checked ahead of the '>' branch; '>DefaultGive' has no branch here and so becomes an
            // interaction whose CharacterName is "DefaultGive".
            if (splitStrs[0] == ">Default")
            {
                DefaultEntry defaultEntry = new DefaultEntry();
                defaultEntry.MyScene = SceneData.Read(ref reader);
                if (splitStrs.Length > 1)
                {
                    defaultEntry.Condition = splitStrs[1];
                }
                DefaultScenes.Add(defaultEntry);
            }
            else if (splitStrs[0][0] == '>')
            {
                InteractionEntry interactionEntry = new InteractionEntry();
                interactionEntry.CharacterName = splitStrs[0].Substring(1);
                interactionEntry.MyScene = SceneData.Read(ref reader);
                if (splitStrs.Length > 1)
                {
                    interactionEntry.Condition = splitStrs[1];
                }
                InteractionEntries.Add(interactionEntry);
            }

            return true;
        }

        public static TriggerStageEntry Read(ref BinaryReader reader)
        {
            TriggerStageEntry data = new TriggerStageEntry();

            string readLine = "";
            while (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                char nextChar = reader.ReadChar();
                if (nextChar == '\n')
                {
                    if (!data.ProcessLine(ref readLine, ref reader))
                    {
                        return data;
                    }
                    readLine = "";
                }
                else if (nextChar != '\r')
                {
                    readLine += nextChar;
                }
            }
            if (readLine != "")
            {
                data.ProcessLine(ref readLine, ref reader);
            }

            return data;
        }
    }

    /// <summary>
    /// A scene stored under the name given on its Shared header line.
    /// </summary>
    public class SharedSceneData
    {
        public string Name;
        public SceneData Scene;
    }

    /// <summary>
    /// Root of the parsed script: an optional intro scene plus lists of shared scenes, character
    /// blocks and trigger blocks, kept in file order.
    /// </summary>
    public class StageData
    {
        public SceneData IntroScene;
        public List<SharedSceneData> SharedScenes = new List<SharedSceneData>();
        public List<CharacterStageEntry> CharacterStageEntries = new List<CharacterStageEntry>();
        public List<TriggerStageEntry> TriggerStageEntries = new List<TriggerStageEntry>();

        /// <summary>
        /// A header missing its second word, a repeated Intro or any other line matches no branch
        /// and is skipped, so the lines after it are read as top-level lines.
        /// </summary>
        private void ProcessLine(ref string readLine, ref BinaryReader reader)
        {
            string[] splitStrs = readLine.Split(' ');

            if (splitStrs.Length == 0 || splitStrs[0] == "")
            {
                return;
            }

            if (splitStrs[0] == "Begin" && splitStrs.Length > 1)
            {
                // The sub-parser runs first, from just after this header; when it returns, the
                // stream sits at the next header or at the end, and the outer loop reads on from
                // there.
                CharacterStageEntry entry = CharacterStageEntry.Read(ref reader);
                entry.CharacterName = splitStrs[1];
                CharacterStageEntries.Add(entry);
            }
            else if (splitStrs[0] == "Intro" && IntroScene == null)
            {
                // Only the first Intro header reads a scene; once IntroScene is set, later Intro
                // lines fall through.
                IntroScene = SceneData.Read(ref reader);
            }
            else if (splitStrs[0] == "Shared" && splitStrs.Length > 1)
            {
                SharedSceneData data = new SharedSceneData();
                data.Scene = SceneData.Read(ref reader);
                data.Name = splitStrs[1];
                SharedScenes.Add(data);
            }
            else if (splitStrs[0] == "Trigger" && splitStrs.Length > 1)
            {
                TriggerStageEntry entry = TriggerStageEntry.Read(ref reader);
                entry.TriggerName = splitStrs[1];
                TriggerStageEntries.Add(entry);
            }
        }

        /// <summary>
        /// Opens the file for reading, parses it to the end and returns the filled StageData; a
        /// missing file makes the FileStream constructor throw before the try, so nothing is opened
        /// to close.
        /// </summary>
        public static StageData Read(string fileName)
        {
            StageData data = new StageData();

            // BinaryReader decodes UTF-8 by default, and the seek-backs count a line's UTF-8
            // bytes.
            FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(stream);

            try
            {
                string readLine = "";
                // Unlike the sub-parsers, this loop never stops early: every header is handled
                // here, and each nested Read returns control to it.
                while (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    char nextChar = reader.ReadChar();
                    if (nextChar == '\n')
                    {
                        data.ProcessLine(ref readLine, ref reader);
                        readLine = "";
                    }
                    else if (nextChar != '\r')
                    {
                        readLine += nextChar;
                    }
                }
                if (readLine != "")
                {
                    data.ProcessLine(ref readLine, ref reader);
                }
            }
            finally
            {
                // In a finally block, so an exception while parsing closes the file too.
                reader.Close();
                stream.Close();
            }

            return data;
        }

    }
}
