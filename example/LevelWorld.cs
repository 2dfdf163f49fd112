using UnityEngine;

namespace evderix.Example
{
    // A generated level: rooms of 12 x 12 m in a row along +x from the origin, each with a floor,
    // walls tagged Wall (box colliders covered by mesh renderers) and five path points (centre and
    // 3 m in from each corner); the first room is the truck's (StartRoom), its points marked Truck.
    // Neighbouring rooms are joined by a doorway.
    public static class LevelWorld
    {
        public const int Rooms = 5;
        public const float RoomSize = 12f;
        public const float WallHeight = 3f;
        public const float WallThickness = 0.2f;
        public const float DoorWidth = 2f;
        public const float PointInset = 3f;

        static Mesh _cube;
        static Material _material;

        public static void Build(RunManager run)
        {
            Generate(Rooms, Vector3.zero);
        }

        // What a player would see on the walls: the pieces the plug-in hung under the level.
        public static void Show()
        {
            foreach (Transform piece in LevelGenerator.Instance.LevelParent.transform)
                if (piece.GetComponent<MeshRenderer>() is { } shown)
                    System.Console.WriteLine($"[Wall] {piece.name} at {piece.position} showing {shown.sharedMaterial.mainTexture.name}");
        }

        // The level the game would generate, its rooms starting at the offset; Generated is set
        // once everything is in place.
        public static LevelGenerator Generate(int rooms, Vector3 offset)
        {
            var level = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            level.LevelParent = new GameObject("Level");
            for (int i = 0; i < rooms; i++)
                Room(level, offset + new Vector3(i * RoomSize, 0f, 0f), truck: i == 0, last: i == rooms - 1);
            level.Generated = true;
            return level;
        }

        static void Room(LevelGenerator level, Vector3 center, bool truck, bool last)
        {
            var room = new GameObject(truck ? "Start Room" : "Room").transform;
            room.SetParent(level.LevelParent.transform, false);
            room.position = center;
            if (truck) room.gameObject.AddComponent<StartRoom>();

            float half = RoomSize / 2f;
            float length = RoomSize + WallThickness;
            float y = WallHeight / 2f;
            Box(room, "Floor", center + new Vector3(0f, -0.1f, 0f), new Vector3(RoomSize, 0.2f, RoomSize));
            Wall(room, center + new Vector3(0f, y, half), new Vector3(length, WallHeight, WallThickness));
            Wall(room, center + new Vector3(0f, y, -half), new Vector3(length, WallHeight, WallThickness));
            if (truck) Wall(room, center + new Vector3(-half, y, 0f), new Vector3(WallThickness, WallHeight, length));
            if (last)
            {
                Wall(room, center + new Vector3(half, y, 0f), new Vector3(WallThickness, WallHeight, length));
            }
            else
            {
                // The wall to the next room, with a doorway in its middle.
                float side = (RoomSize - DoorWidth) / 2f;
                float at = DoorWidth / 2f + side / 2f;
                Wall(room, center + new Vector3(half, y, at), new Vector3(WallThickness, WallHeight, side));
                Wall(room, center + new Vector3(half, y, -at), new Vector3(WallThickness, WallHeight, side));
            }

            level.LevelPathPoints.Add(Point(room, center, truck));
            for (int i = 0; i < 4; i++)
            {
                var at = center + new Vector3(i < 2 ? -PointInset : PointInset, 0f, i % 2 == 0 ? -PointInset : PointInset);
                level.LevelPathPoints.Add(Point(room, at, truck));
            }
        }

        public static LevelPoint Point(Transform parent, Vector3 position, bool truck)
        {
            var point = new GameObject("Level Point").AddComponent<LevelPoint>();
            point.transform.SetParent(parent, false);
            point.transform.position = position;
            point.Truck = truck;
            return point;
        }

        // A wall piece on the Default layer, tagged Wall.
        public static GameObject Wall(Transform parent, Vector3 center, Vector3 size)
        {
            var wall = Box(parent, "Wall", center, size);
            wall.tag = "Wall";
            return wall;
        }

        // A static box: a unit box collider and a unit cube mesh, scaled to the size.
        public static GameObject Box(Transform parent, string name, Vector3 center, Vector3 size)
        {
            var box = new GameObject(name);
            box.transform.SetParent(parent, false);
            box.transform.position = center;
            box.transform.localScale = size;
            box.AddComponent<BoxCollider>();
            box.AddComponent<MeshFilter>().sharedMesh = Cube();
            box.AddComponent<MeshRenderer>().sharedMaterial = Material();
            return box;
        }

        // The shaders the game ships, which the plug-in's pieces are drawn with.
        static Material Material()
        {
            if (_material != null) return _material;
            if (Shader.Find("Sprites/Default") == null) new Shader("Sprites/Default", "_Color", "_MainTex");
            var standard = Shader.Find("Standard") ?? new Shader("Standard", "_Color", "_MainTex", "_Glossiness", "_Metallic");
            return _material = new Material(standard) { name = "Level Plaster" };
        }

        static Mesh Cube()
        {
            if (_cube != null) return _cube;
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
            _cube = new Mesh
            {
                name = "Cube",
                vertices = vertices,
                triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 },
            };
            _cube.RecalculateBounds();
            return _cube;
        }
    }
}
