using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace ConveyorBelts
{
    // The cookbook's drawing, on its own so the piece file can read plainly.
    internal static class CookbookPiece
    {
        // A little pedestal with a book open on it, and a candle to light the pages.
        // A pedestal this time: a floor, a column, and a floor to rest the book on.
        private const string Floor = "stone_floor_2x2";
        private const string Pillar = "stone_pillar";
        private const string Candle = "Candle_resin";
        private const float Back = 0.5f;
        private const float BookW = 0.2f, BookD = 0.28f, Cover = 0.01f, Pages = 0.024f;

        public static void Register()
        {
            // Each vanilla part is looked up first, so a missing one stops registration with one
            // log line instead of failing halfway through the build.
            var floorOk = Kitbash.Materials(Floor) != null;
            var pillarOk = Kitbash.Materials(Pillar) != null;
            var candleOk = Kitbash.Materials(Candle) != null;
            // The flame and book materials borrow iron's shader, so the added parts are lit like
            // the vanilla ones.
            var shader = Kitbash.Materials("Iron")?.FirstOrDefault()?.shader;
            if (!floorOk || !pillarOk || !candleOk || !shader)
            {
                Jotunn.Logger.LogError($"Cookbook not registered: a vanilla part is missing (stone floor {floorOk}, stone pillar {pillarOk}, " +
                    $"resin candle {candleOk}, iron's shader {(bool)shader})");
                return;
            }
            // Unity's own cube and sphere meshes, for the book and the flame.
            var cube = Primitive(PrimitiveType.Cube);
            var sphere = Primitive(PrimitiveType.Sphere);

            var piece = PieceBuilder.New("piece_conveyorcookbook", "Cookbook",
                "A stone pedestal with an open book. It joins the power network it touches. In it you set up to 8 " +
                "meals and a stock number for each, and every kitchen link on the network cooks them until the system " +
                "holds the number. It takes no power.");
            var prefab = piece.PiecePrefab;
            var t = prefab.transform;

            // The stand's collider.
            var standBoxes = PieceBuilder.Strip(prefab);
            // One box covers the whole stand, about 0.94 high, so the book and candle need no
            // colliders of their own.
            PieceBuilder.SetBox(standBoxes, new Vector3(0, 0.47f, 0.08f), Quaternion.identity, new Vector3(0.72f, 0.94f, 0.84f));

            // Everything that is drawn hangs under one parent.
            var look = new GameObject("Cookbook").transform;
            look.SetParent(t, false);
            // A stepped foot, a column, and a top for the book to rest on.
            Kitbash.Fit(look, Floor, new Vector3(-0.34f, 0f, -0.34f), new Vector3(0.34f, 0.12f, 0.5f));
            Kitbash.Fit(look, Pillar, new Vector3(-0.17f, 0.12f, -0.17f), new Vector3(0.17f, 0.86f, 0.17f));
            Kitbash.Fit(look, Floor, new Vector3(-0.36f, 0.86f, -0.3f), new Vector3(0.36f, 0.94f, 0.3f));
            // The book sits just above the top floor at 0.94 and tilts 8 degrees toward the
            // reader.
            var boards = Book(look, new Vector3(0, 0.955f, -0.03f), Quaternion.Euler(-8, 0, 0), cube, shader);
            Flame(look, sphere, shader);

            var pages = prefab.AddComponent<CookbookPages>();
            // The pages component gets the icon renderers in the order Book made them: left page
            // first, then the right page top to bottom, so card 1 is the big picture.
            pages.Icons = boards;

            PieceBuilder.FootSnapPoints(t);
            // It joins the power network it touches, and the cookbook keeps the list.
            PowerNode.AddTo(prefab, PowerKind.Cookbook);
            prefab.AddComponent<Cookbook>();
            PieceBuilder.Add(piece, look);
        }

        // A primitive's own mesh; the object itself is thrown away.
        private static Mesh Primitive(PrimitiveType type)
        {
            var o = GameObject.CreatePrimitive(type);
            var mesh = o.GetComponent<MeshFilter>().sharedMesh;
            // DestroyImmediate is used because this runs while building a prefab; the shared mesh
            // stays valid after the object is gone.
            UnityEngine.Object.DestroyImmediate(o);
            return mesh;
        }

        private static void Flame(Transform look, Mesh sphere, Shader shader)
        {
            // A candle in a dish, lighting the pages.
            Kitbash.Item(look, Candle, new Vector3(0.27f, 0.995f, 0.2f), 0.11f, 0, 0);
            var flame = new Material(shader) { name = "conveyorcookbook_flame", color = new Color(1f, 0.75f, 0.3f) };
            flame.EnableKeyword("_EMISSION");
            // The emission is tripled so the flame glows brighter than its lit surroundings.
            flame.SetColor("_EmissionColor", new Color(1f, 0.6f, 0.2f) * 3f);
            PieceBuilder.Box(look, "flame", sphere, new[] { flame }, new Vector3(0.27f, 1.075f, 0.2f),
                new Vector3(0.018f, 0.035f, 0.018f));
            var candleLight = new GameObject("candle light").AddComponent<Light>();
            candleLight.transform.SetParent(look, false);
            candleLight.transform.localPosition = new Vector3(0.25f, 1.15f, 0.15f);
            candleLight.type = LightType.Point;
            candleLight.range = 3.5f;
            candleLight.intensity = 1.8f;
            candleLight.color = new Color(1f, 0.72f, 0.4f);
            // No shadows from this small light, which would also be cast by the book.
            candleLight.shadows = LightShadows.None;
        }

        // The open book: two pages, each on its own hinge so they can lean apart.
        private static SpriteRenderer[] Book(Transform look, Vector3 at, Quaternion turn, Mesh cube, Shader shader)
        {
            var cover = Tinted(shader, "conveyorcookbook_cover", new Color(0.36f, 0.13f, 0.08f), 0.25f);
            var edge = Tinted(shader, "conveyorcookbook_edge", new Color(0.7f, 0.63f, 0.48f), 0.05f);

            var book = new GameObject("book").transform;
            book.SetParent(look, false);
            book.localPosition = at;
            book.localRotation = turn;

            var icons = new List<SpriteRenderer>();
            for (var side = -1; side <= 1; side += 2)
            {
                var left = side < 0;
                var hinge = new GameObject(left ? "left" : "right").transform;
                hinge.SetParent(book, false);
                // Each page half tilts 7 degrees up from the spine, the left one way and the
                // right the other, so the book lies open in a shallow V.
                hinge.localRotation = Quaternion.Euler(0, 0, side * 7f);

                PieceBuilder.Box(hinge, "cover", cube, new[] { cover }, new Vector3(side * (BookW / 2 + 0.003f), 0.005f, 0),
                    new Vector3(BookW + 0.012f, Cover, BookD + 0.016f));
                PieceBuilder.Box(hinge, "pages", cube, new[] { edge }, new Vector3(side * BookW / 2, 0.022f, 0),
                    new Vector3(BookW - 0.004f, Pages, BookD));
                // The printed page sits just above the page block, by 0.0006, so the two surfaces
                // do not flicker against each other.
                PieceBuilder.Box(hinge, "page", cube, new[] { Page(left, shader) }, new Vector3(side * BookW / 2, Cover + Pages + 0.0006f, 0),
                    new Vector3(BookW - 0.004f, 0.001f, BookD));

                // Where the pictures go: the first meal alone on the left page, the next three
                // down the right one.
                var cells = left ? new Vector3[] { new Vector3(-0.1f, 0, 0.015f) }
                    : new Vector3[] { new Vector3(0.045f, 0, 0.085f), new Vector3(0.045f, 0, 0f), new Vector3(0.045f, 0, -0.085f) };
                foreach (var cell in cells)
                {
                    var icon = new GameObject("icon").AddComponent<SpriteRenderer>();
                    icon.color = new Color(0.8f, 0.75f, 0.65f);
                    icon.transform.SetParent(hinge, false);
                    // The pictures sit a little above the printed page, by 0.002, so they draw
                    // over the print.
                    icon.transform.localPosition = cell + new Vector3(0, Cover + Pages + 0.002f, 0);
                    // Turned 90 degrees so the flat sprite lies on the page, facing up.
                    icon.transform.localRotation = Quaternion.Euler(90, 0, 0);
                    icons.Add(icon);
                }
            }
            // The spine, where the two covers meet.
            PieceBuilder.Box(book, "spine", cube, new[] { cover }, new Vector3(0, 0.001f, 0),
                new Vector3(0.03f, Cover, BookD + 0.016f));
            return icons.ToArray();
        }

        private static Material Tinted(Shader shader, string name, Color color, float gloss)
        {
            var m = new Material(shader) { name = name, color = color };
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            return m;
        }

        // A page: headings and lines of print on the parchment, with the right-hand one's print
        // set back from the left margin.
        private static Material Page(bool left, Shader shader)
        {
            var width = 200; // cells across the page's width
            var depth = 280; // cells down it
            var texture = new Texture2D(width, depth, TextureFormat.RGB24, mipChain: true) { name = left ? "conveyorcookbook_left" : "conveyorcookbook_right" };
            // A fixed seed per side gives every cookbook the same grain and print, and a different
            // pattern on each page.
            var rnd = new System.Random(left ? 1 : 2);
            var parchment = new Color(0.64f, 0.57f, 0.43f);
            var ink = new Color(0.30f, 0.20f, 0.12f);
            var pixels = new Color[width * depth];

            void Line(int x0, int x1, int y, int thick)
            {
                for (var x = x0; x < x1; x++)
                    for (var t = 0; t < thick; t++)
                        if (rnd.NextDouble() > 0.12) pixels[(depth - 1 - y - t) * width + x] = ink;
            }
            for (var i = 0; i < pixels.Length; i++)
            {
                var grain = (float)rnd.NextDouble() * 0.06f - 0.03f;
                pixels[i] = parchment + new Color(grain, grain, grain);
            }
            if (left)
            {
                // A heading, then lines of print.
                Line(40, 160, 245, 4);
                // Line endings vary by up to 50 cells so the print looks like ragged text.
                for (var y = 90; y >= 22; y -= 14) Line(18, 182 - rnd.Next(0, 50), y, 2);
            }
            else
            {
                for (var s = 0; s < 3; s++)
                {
                    // Three blocks 85 cells apart, one for each picture on the right page.
                    var y = 255 - s * 85;
                    Line(70, 175 - rnd.Next(0, 30), y - 12, 3);
                    Line(70, 185 - rnd.Next(0, 60), y - 32, 2);
                    Line(70, 160 - rnd.Next(0, 40), y - 46, 2);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();

            var m = Tinted(shader, left ? "conveyorcookbook_leftpage" : "conveyorcookbook_rightpage", Color.white, 0.05f);
            m.mainTexture = texture;
            return m;
        }
    }
}
