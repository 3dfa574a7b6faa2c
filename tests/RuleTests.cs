/*
 * Checks the rules behind the plugin's jobs one at a time: the cooldown, the core cost, the choice
 * between placed and unplaced traders, throttling of server requests, recipe components, the
 * eight-point bearing and the icon texture. Most checks restart the shared World and read the
 * captured console text.
 */
using UnityEngine;
using Xunit;

namespace TraderCompass.Tests
{
    // Правила, на которых стоят работы плагина
    public class RuleTests
    {
        /// <summary>
        /// A placed trader 500 m due north of the player at the origin, shown as С (500 м).
        /// </summary>
        private static readonly (Vector3, bool) PlacedNorth = (new Vector3(0f, 0f, 500f), true);

        [Fact]
        public void CooldownBlocksUseForTenMinutes()
        {
            World.Restart(2, PlacedNorth);
            World.Use();
            // After 30.5 s of the ten-minute cooldown, 569.5 s remain, shown as 9 min 29 s, and no
            // core is taken.
            Time.time += 30.5f;
            Assert.Contains("[Center] Компас остывает: ещё 9 мин 29 с", World.Use());
            Assert.Equal(1, World.Cores());
            // 30.5 + 570 = 600.5 s have now passed, so the cooldown is over and the second core is
            // spent.
            Time.time += 570f;
            Assert.Contains("Торговец: С (500 м)", World.Use());
            Assert.Equal(0, World.Cores());
        }

        [Fact]
        public void WithoutACoreNothingIsSpentAndNoCooldownStarts()
        {
            World.Restart(0, PlacedNorth);
            Assert.Contains("[Center] Для запуска компаса нужно 1 ядро суртлинга", World.Use());
            // The failed use started no cooldown, so the compass works at once without advancing
            // time.
            World.GiveCores(1);
            Assert.Contains("Торговец: С (500 м)", World.Use());
        }

        [Fact]
        public void PlacedLocationWinsOverANearerUnplacedOne()
        {
            World.Restart(1, (new Vector3(-100f, 0f, 0f), false), (new Vector3(2000f, 0f, 0f), true));
            Assert.Contains("[TopLeft] Торговец: В (2000 м)", World.Use());

            World.Restart(1, (new Vector3(-100f, 0f, 0f), false));
            // Only an unplaced location is left, so the message marks it as a possible point.
            Assert.Contains("[TopLeft] Торговец (возможная точка): З (100 м)", World.Use());
        }

        [Fact]
        public void ServerIsAskedAtMostOnceInFiveSeconds()
        {
            World.Restart(0);
            Assert.Contains("Запрашиваю позицию торговца у сервера", World.Use());
            // 4.9 s after the request, the use prints nothing; at 5.1 s the request goes out
            // again.
            Time.time += 4.9f;
            Assert.Equal("", World.Use());
            Time.time += 0.2f;
            Assert.Contains("Запрашиваю позицию торговца у сервера", World.Use());
        }

        [Fact]
        public void MissingComponentLeavesNoRecipe()
        {
            GameObject bronze = ObjectDB.instance.GetItemPrefab("Bronze");
            ObjectDB.instance.m_items.Remove(bronze);
            ObjectDB.instance.m_recipes.Clear();
            // Game.instance.Start runs directly rather than through Restart, so the log of the
            // start without Bronze is kept.
            string log = World.Capture(Game.instance.Start);
            bool recipeMade = ObjectDB.instance.m_recipes.Count > 0;
            // Bronze goes back and the world restarts before the asserts, so a failed assert still
            // leaves recipes rebuilt for the other tests.
            ObjectDB.instance.m_items.Add(bronze);
            World.Restart(0);
            Assert.Contains("[Warning:TraderCompass] Рецепт компаса: не найдены компоненты — бронза", log);
            Assert.False(recipeMade);
        }

        [Fact]
        public void BearingHasEightPointsAndWrapsToNorth()
        {
            string[] expected = { "С", "СВ", "В", "ЮВ", "Ю", "ЮЗ", "З", "СЗ" };
            for (int i = 0; i < 8; i++)
            {
                // Step i turns i·45 degrees into radians; the vector (sin, 0, cos) puts north on
                // +z and east on +x, so i = 0 is north and i = 2 is east.
                float angle = i * 45f / Mathf.Rad2Deg;
                Assert.Equal(expected[i], BearingHelper.BearingName(new Vector3((float)System.Math.Sin(angle), 0f, (float)System.Math.Cos(angle))));
            }
            // (−0.2, 0, 1) lies about 11° west of north, a negative angle that still falls in the
            // north sector.
            Assert.Equal("С", BearingHelper.BearingName(new Vector3(-0.2f, 0f, 1f)));
        }

        [Fact]
        public void IconIsARoundDialOnATransparentSquare()
        {
            Texture2D texture = CompassIcon.Create().texture;
            Assert.Equal((64, 64), (texture.width, texture.height));
            // The centre pixel is opaque and two opposite corners are fully transparent.
            Assert.Equal(1f, texture.GetPixel(32, 32).a);
            Assert.Equal(0f, texture.GetPixel(0, 0).a);
            Assert.Equal(0f, texture.GetPixel(63, 63).a);
        }
    }
}
