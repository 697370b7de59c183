// Starts the simulator: builds its scene in code, as build index 0, and runs it on the stand-in player until an agent sends close.
using UnityEngine;

// The build action is passed in rather than called, so the player can run it again each time scene
// 0 is loaded.
SimulatorScene.Run();

public static class SimulatorScene
{
    public static void Run()
    {
        // Prefabs: made outside the scene, they are templates that get no messages.
        var ambulance = Make<Ambulance>("Ambulance", 0f, 0f, 0.2f);
        // Instantiate copies every component after the Transform, so each ambulance made from this
        // prefab has a collider and can touch bases, hospitals and requests.
        ambulance.gameObject.AddComponent<Collider2D>();
        var request = Make<Request>("Request", 0f, 0f, 0.2f);
        request.gameObject.AddComponent<SpriteRenderer>();
        request.gameObject.AddComponent<Collider2D>();
        Player.Run(() => Build(ambulance, request));
    }

    // ERSManager comes first: hospitals and bases register with it when they wake.
    static void Build(Ambulance ambulancePrefab, Request requestPrefab)
    {
        Make<ERSManager>("ERSManager", 0f, 0f, 1f).ambulancePrefab = ambulancePrefab;
        Make<Camera>("Main Camera", 0f, 0f, 1f);
        Make<Game>("Game", 0f, 0f, 1f);
        Make<Environment>("Environment", 0f, 0f, 1f);
        Make<RequestsPool>("RequestsPool", 0f, 0f, 1f).requestPrefab = requestPrefab;
        Make<RequetsGenerator>("RequetsGenerator", 0f, 0f, 6f);
        Make<BasesInitializer>("BasesInitializer", 0f, 0f, 1f).bases = new[] { MakeBase(-2f, 2f, 50), MakeBase(2f, 2f, 30), MakeBase(0f, -2f, 20) };
        Make<Hospital>("Hospital", -1.5f, -0.5f, 0.5f).gameObject.AddComponent<Collider2D>();
        Make<Hospital>("Hospital", 1.5f, 0f, 0.5f).gameObject.AddComponent<Collider2D>();
    }

    static Base MakeBase(float x, float y, int initialAllocationPercentage)
    {
        var b = Make<Base>("Base", x, y, 0.5f);
        b.initialAllocationPercentage = initialAllocationPercentage;
        b.gameObject.AddComponent<Collider2D>();
        // The child is placed before parenting because positions are world positions;
        // Transform.Find matches children by this exact name.
        var spawnPoint = new GameObject("SpawnPoint");
        spawnPoint.transform.position = b.transform.position;
        spawnPoint.transform.SetParent(b.transform);
        return b;
    }

    /// <summary>
    /// Size sets the scale, which is also the box a Collider2D covers: a 0.5 hospital at x 1.5
    /// spans 1.25 to 1.75.
    /// </summary>
    static T Make<T>(string name, float x, float y, float size) where T : Component, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = new Vector3(x, y);
        gameObject.transform.localScale = new Vector3(size, size);
        return gameObject.AddComponent<T>();
    }
}
