/*
 * Installs the Harmony patches and registers the compass item with Jötunn when the plugin loads.
 * Awake patches the whole assembly, hooks item creation to the vanilla-prefab event and registers
 * the console command. CreateCompassItem unsubscribes itself first, clones the Crystal prefab
 * under the compass prefab name, replaces its visuals through CompassModel and adds it through
 * ItemManager. CompassModel loads an embedded asset bundle, parents the bundle's first prefab
 * under the clone, disables the clone's own renderers and lights, and scales the model so its
 * largest dimension is half a metre.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TraderCompass
{
    /// <summary>
    /// TraderCompass 1.21.1 — Jötunn-версия.
    /// Компас-предмет регистрируется через Jötunn (иконка, вес, клон префаба Crystal).
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class TraderCompassPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID serves both as the BepInEx plugin id and as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "frost.tradercompass";
        public const string PluginName = "TraderCompass";
        public const string PluginVersion = "1.21.1";

        /// <summary>
        /// The Game.Start patch, the recipe checks and the crafting diagnostics find the compass in
        /// ZNetScene, ObjectDB and recipes by this exact name.
        /// </summary>
        public const string ItemPrefabName = "Compass_Trader";
        /// <summary>
        /// The use patch and the console command match the item by this display name, not by
        /// prefab name.
        /// </summary>
        public const string ItemName = "Компас";

        /// <summary>
        /// Assigned in Awake; the static patch classes write through it, so they depend on Awake
        /// having run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        private void Awake()
        {
            Log = Logger;

            new HarmonyLib.Harmony(PluginGuid).PatchAll();

            // Создание предмета — когда Jötunn подготовит ванильные префабы
            PrefabManager.OnVanillaPrefabsAvailable += CreateCompassItem;
            CompassCommand.Register();
            Logger.LogInfo(PluginName + " " + PluginVersion + " загружен (Jötunn)");
        }

        private void CreateCompassItem()
        {
            // Unsubscribing first means a later firing of the event creates no second clone. The
            // handler stays removed even if creation then throws.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateCompassItem;
            try
            {
                var itemConfig = new ItemConfig
                {
                    Name = ItemName,
                    Description = "Странный компас, стрелка которого всегда тянется к торговцу.\n"
                                + "Возьми в руку и нажми <color=yellow>ПКМ</color> — он покажет путь к Халдору.\n"
                                + "Для запуска нужно 1 ядро суртлинга. Перезарядка 10 минут.",
                    // Иконка создаётся отдельно (CompassIcon), а не из дроп-префаба
                    Icons = new Sprite[] { CompassIcon.Create() },
                    Weight = 0.5f,
                    StackSize = 1
                };

                // Клон ванильного Crystal
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(ItemPrefabName, "Crystal");
                // Кастомная 3д-модель из AssetBundle
                CompassModel.Apply(clone);
                // The clone already carries the custom model when it is wrapped. Name,
                // description, icon, weight and stack size come from itemConfig.
                var customItem = new CustomItem(clone, fixReference: false, config: itemConfig);
                ItemManager.Instance.AddItem(customItem);
                Log.LogInfo(ItemName + " зарегистрирован через Jötunn");
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[" + PluginName + "] Ошибка создания предмета: " + ex);
            }
        }
    }

    /// <summary>
    /// Кастомная 3д-модель компаса из встроенного AssetBundle: первый префаб бандла
    /// становится дочерним объектом клона, ванильные рендереры и свет клона гасятся.
    /// </summary>
    internal static class CompassModel
    {
        // Целевой максимальный габарит модели, м
        private const float TargetSize = 0.5f;

        /// <summary>
        /// Holds the loaded bundle for the rest of the process; nothing here unloads it.
        /// </summary>
        private static AssetBundle _bundle;

        public static void Apply(GameObject clone)
        {
            try
            {
                // Бандл из embedded-ресурсов DLL
                using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("compass_bundle");
                // A missing resource, a failed load or a bundle without a GameObject asset each
                // log a warning and return, leaving the clone with its Crystal visuals.
                if (stream == null)
                {
                    TraderCompassPlugin.Log.LogWarning("compass_bundle не найден в ресурсах — ванильный вид");
                    return;
                }

                // Перегон в байты
                byte[] data;
                // Copied into a byte array so the same data can be written to a temp file and, if
                // that load fails, loaded from memory.
                using (var ms = new System.IO.MemoryStream())
                {
                    stream.CopyTo(ms);
                    data = ms.ToArray();
                }

                // Сначала загрузка через временный файл, при неудаче — из памяти. Содержимое бандла пишется в лог
                string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "frost.tradercompass.bundle");
                // Uses a fixed file name in the system temp folder, overwritten on each call.
                System.IO.File.WriteAllBytes(tempPath, data);
                _bundle = AssetBundle.LoadFromFile(tempPath);
                if (_bundle == null)
                {
                    _bundle = AssetBundle.LoadFromMemory(data);
                }
                if (_bundle == null)
                {
                    // Logs the data size and its first eight bytes in hex. BitConverter throws if
                    // the data is shorter than eight bytes, and the outer catch turns that into a
                    // warning.
                    TraderCompassPlugin.Log.LogWarning("Бандл не загрузился (" + data.Length + " байт, header: "
                        + System.BitConverter.ToString(data, 0, 8) + ") — ванильный вид");
                    return;
                }
                TraderCompassPlugin.Log.LogInfo("Бандл загружен, ассеты: " + string.Join(", ", _bundle.GetAllAssetNames()));

                // Берём первый prefab-ассет в бандле, его имя не проверяем
                GameObject source = null;
                // GetAllAssetNames order decides which prefab is used. Assets that do not load as
                // a GameObject come back null and are skipped.
                foreach (string assetName in _bundle.GetAllAssetNames())
                {
                    source = _bundle.LoadAsset<GameObject>(assetName);
                    if (source != null)
                    {
                        break;
                    }
                }
                if (source == null)
                {
                    TraderCompassPlugin.Log.LogWarning("В бандле нет префаба — ванильный вид");
                    return;
                }

                // Экземпляр из бандла — родитель = клон компаса
                GameObject visual = Object.Instantiate(source, clone.transform);
                visual.name = "custom_visual";
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;

                // Гасим ВАНИЛЬНЫЕ рендереры и источники света клона — но НЕ свои
                foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                {
                    if (!r.transform.IsChildOf(visual.transform))
                    {
                        r.enabled = false;
                    }
                }
                foreach (Light light in clone.GetComponentsInChildren<Light>(true))
                {
                    if (!light.transform.IsChildOf(visual.transform))
                    {
                        light.enabled = false;
                    }
                }

                // Размер: наибольший габарит мешей с учётом масштаба — подгоняем под TargetSize
                float measured = 0f;
                // Takes the largest mesh-bound dimension, scaled per axis by lossyScale, across
                // all meshes in the model; a largest size of 2 m gives factor 0.5 / 2 = 0.25.
                // Renderers without a MeshFilter are not measured, and if nothing is measured the
                // scale is left unchanged.
                foreach (MeshFilter mf in visual.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null)
                    {
                        continue;
                    }
                    Vector3 extents = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                    measured = Mathf.Max(measured, Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z)));
                }
                if (measured > 0.0001f)
                {
                    float factor = TargetSize / measured;
                    visual.transform.localScale = visual.transform.localScale * factor;
                }
                // The size printed is TargetSize itself; the printed factor falls back to 1 when
                // nothing was measured.
                TraderCompassPlugin.Log.LogInfo(string.Format(
                    "3D-модель компаса применена (габарит {0:F2} м, масштаб x{1:F2})",
                    TargetSize, measured > 0.0001f ? (TargetSize / measured) : 1f));
            }
            catch (System.Exception ex)
            {
                TraderCompassPlugin.Log.LogWarning("3D-модель не применилась — остаётся ванильный вид: " + ex);
            }
        }
    }
}
