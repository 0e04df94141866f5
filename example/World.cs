/*
 * Does the host's part for the plug-in, and no more: loads it as the loader does, creates the
 * game's singletons, builds pieces from world-file lines, runs frames and prints each piece's
 * support. A world file holds one command a line, run in order:
 *   ground Y                                 a terrain collider whose top is at Y
 *   piece NAME MATERIAL X Y Z SX SY SZ       a box piece centred at X Y Z with size SX SY SZ
 *   remove NAME                              destroys the piece
 *   settle                                   runs frames until support settles, then prints it
 * Pieces before the first settle exist when the world loads; later ones are placed by a player.
 * Blank lines and lines starting with # are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelmeVia.Example
{
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Settling ends once no printed value has changed for this many frames, or after the
        /// limit. Each frame also waits a millisecond, as a game frame takes real time, so work
        /// that the plug-in runs on another thread can finish.
        /// </summary>
        private const int SettledFrames = 180;
        private const int MaximumSettleFrames = 3600;

        private static readonly FieldInfo SupportField = typeof(WearNTear).GetField("m_support", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo MaterialPropertiesMethod = typeof(WearNTear).GetMethod("GetMaterialProperties", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly TextWriter output;
        private readonly string pluginGuid;
        private readonly List<GameObject> objects = new List<GameObject>();
        private readonly Dictionary<string, WearNTear> pieces = new Dictionary<string, WearNTear>();

        public World(TextWriter output)
        {
            this.output = output;
            pluginGuid = typeof(Launch).GetCustomAttribute<BepInPlugin>().GUID;
            Chainloader.PluginInfos[pluginGuid] = new PluginInfo();
            Plugin = Create("BepInEx_Manager").AddComponent<Launch>();
            new ZDOMan();
            Create("_ZoneSystem").AddComponent<ZoneSystem>();
            Net = Create("_ZNet").AddComponent<ZNet>();
            Create("_WearNTearUpdater").AddComponent<WearNTearUpdater>();
        }

        public Launch Plugin { get; }
        public ZNet Net { get; }
        public ZNetScene Scene { get; private set; }

        public void Run(IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                if (words[0] == "ground" && words.Length == 2) Ground(Number(words[1]));
                else if (words[0] == "piece" && words.Length == 9)
                    Place(words[1], Enum.Parse<WearNTear.MaterialType>(words[2], true),
                        new Vector3(Number(words[3]), Number(words[4]), Number(words[5])),
                        new Vector3(Number(words[6]), Number(words[7]), Number(words[8])));
                else if (words[0] == "remove" && words.Length == 2) Remove(words[1]);
                else if (words[0] == "settle" && words.Length == 1) { Settle(); Print(); }
                else throw new FormatException("Unknown world line: " + line);
            }
        }

        public void Ground(float top)
        {
            GameObject ground = Create("ground");
            ground.layer = LayerMask.NameToLayer("terrain");
            ground.transform.position = new Vector3(0f, top - 5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(4096f, 10f, 4096f);
        }

        /// <summary>
        /// The piece's fields are set while its object is inactive, then it wakes; once the world
        /// is loaded a new piece is one a player places, so OnPlaced follows Awake.
        /// </summary>
        public WearNTear Place(string name, WearNTear.MaterialType material, Vector3 position, Vector3 size)
        {
            GameObject obj = Create(name);
            obj.SetActive(false);
            obj.layer = LayerMask.NameToLayer("piece");
            obj.transform.position = position;
            obj.AddComponent<ZNetView>();
            obj.AddComponent<BoxCollider>().size = size;
            WearNTear piece = obj.AddComponent<WearNTear>();
            piece.m_materialType = material;
            obj.SetActive(true);
            if (Scene != null) piece.OnPlaced();
            pieces[name] = piece;
            return piece;
        }

        public void Remove(string name)
        {
            Object.Destroy(pieces[name].gameObject);
            pieces.Remove(name);
        }

        /// <summary>
        /// The world loads with the game's scene; the plug-in starts its world session there.
        /// </summary>
        public void LoadWorld()
        {
            if (Scene == null) Scene = Create("_ZNetScene").AddComponent<ZNetScene>();
        }

        public void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++)
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
        }

        public void Settle()
        {
            LoadWorld();
            List<float> last = Snapshot();
            int unchanged = 0;
            for (int frame = 0; frame < MaximumSettleFrames && unchanged < SettledFrames; frame++)
            {
                RunFrames(1);
                List<float> current = Snapshot();
                unchanged = current.SequenceEqual(last) ? unchanged + 1 : 0;
                last = current;
            }
        }

        public WearNTear Piece(string name)
        {
            return pieces[name];
        }

        public float Support(string name)
        {
            return (float)SupportField.GetValue(pieces[name]);
        }

        public float NetworkSupport(string name)
        {
            return pieces[name].GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_support, float.NaN);
        }

        public bool Stands(string name)
        {
            object[] properties = { 0f, 0f, 0f, 0f };
            MaterialPropertiesMethod.Invoke(pieces[name], properties);
            return Support(name) >= (float)properties[1];
        }

        public void Print()
        {
            foreach (KeyValuePair<string, WearNTear> piece in pieces)
            {
                float network = NetworkSupport(piece.Key);
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-12} {1,-9} support {2,8:F2}  zdo {3,8}  {4}",
                    piece.Key, piece.Value.m_materialType, Support(piece.Key),
                    float.IsNaN(network) ? "-" : network.ToString("F2", CultureInfo.InvariantCulture),
                    Stands(piece.Key) ? "stands" : "falls"));
            }
            output.WriteLine();
        }

        /// <summary>
        /// Unloads the world and the plug-in, as the game does when it quits.
        /// </summary>
        public void Dispose()
        {
            for (int index = objects.Count - 1; index >= 0; index--) Object.Destroy(objects[index]);
            Chainloader.PluginInfos.Remove(pluginGuid);
        }

        private List<float> Snapshot()
        {
            List<float> values = new List<float>();
            foreach (string name in pieces.Keys)
            {
                values.Add(Support(name));
                values.Add(NetworkSupport(name));
            }
            return values;
        }

        private GameObject Create(string name)
        {
            GameObject obj = new GameObject(name);
            objects.Add(obj);
            return obj;
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
