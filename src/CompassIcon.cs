using UnityEngine;

namespace TraderCompass
{
    /// <summary>
    /// Иконка компаса, нарисованная в коде: круглый циферблат с ободом и стрелка на север (вверх).
    /// </summary>
    internal static class CompassIcon
    {
        // Размер иконки, px
        private const int Size = 64;

        public static Sprite Create()
        {
            var texture = new Texture2D(Size, Size);
            float center = (Size - 1) / 2f;
            float radius = Size / 2f - 1f;
            float rim = 4f;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Вне циферблата — прозрачно
                    Color color = Color.clear;
                    if (dist <= radius)
                    {
                        // Латунный обод и светлый циферблат
                        color = dist > radius - rim ? new Color(0.72f, 0.53f, 0.2f, 1f) : new Color(0.93f, 0.89f, 0.78f, 1f);
                        // Стрелка сужается к концам: вверх (север) красная, вниз тёмная
                        float halfWidth = 5f * (1f - Mathf.Abs(dy) / (radius - rim - 2f));
                        if (Mathf.Abs(dx) <= halfWidth)
                        {
                            color = dy >= 0f ? new Color(0.8f, 0.1f, 0.1f, 1f) : new Color(0.25f, 0.25f, 0.3f, 1f);
                        }
                    }
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
        }
    }
}
