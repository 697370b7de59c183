/*
 * Keeps the simulated clock and the shared random source in a singleton that survives scene
 * reloads. Each frame advances time by the fixed simulatedSecondsPerFrame, independent of real
 * time, then derives total minutes and the position within the current day. Restart reloads the
 * scene and zeroes the clock, while the random generator keeps its state until it is reseeded.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Game : MonoBehaviour
{
    public int simulatedKmsPerUnit = 12; // 1 unit = 12 kms
    public int simulatedSecondsPerFrame = 60; // 1 second = 60 seconds = 1 minute
    private const int SECONDS_IN_A_DAY = 24 * 60 * 60; // for consistency with simulatedSecondsPerFrame let's make 1 day contain 24 * 60 minutes

    /// <summary>
    /// Game singleton
    /// </summary>
    public static Game Instance { get; private set; }

    public long Seconds { get; private set; }
    public double Minutes { get; private set; }

    public int SecondsInCurrentDay { get; private set; }
    public float MinutesInCurrentDay { get; private set; }
    public float HoursInCurrentDay { get; private set; }

    public System.Random Random { get; private set; }

    void Awake()
    {
        DontDestroyOnLoad(gameObject);
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
        // Seed 0 makes runs repeat the same random sequence until SetRandomSeed is called again.
        SetRandomSeed(0);
    }

    public void Restart()
    {
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        // Start is called directly because this object survives the reload, and its Start would
        // not run again on its own.
        Start();
    }

    // Start is called before the first frame update
    void Start()
    {
        Seconds = 0;
        Minutes = 0;
        SecondsInCurrentDay = 0;
        MinutesInCurrentDay = 0;
        HoursInCurrentDay = 0;
    }

    public void SetRandomSeed(int seed)
    {
        Random = new System.Random(seed);
    }

    // Update is called once per frame
    void Update()
    {
        // Time simulation
        Seconds += simulatedSecondsPerFrame;
        Minutes = Seconds / 60d;
        // The count wraps at each day: Seconds 90000 gives 90000 % 86400 = 3600, so
        // HoursInCurrentDay is 1.
        SecondsInCurrentDay = (int)(Seconds % (SECONDS_IN_A_DAY));
        MinutesInCurrentDay = SecondsInCurrentDay / 60f;
        HoursInCurrentDay = MinutesInCurrentDay / 60f;
    }

    public float GetTimeOfDayAsFractionOfDayPassed()
    {
        return SecondsInCurrentDay / (float)SECONDS_IN_A_DAY;
    }

    public Vector2 GetTimeOfDayAsPointOnCircle()
    {
        // returns between -1 and 1
        var angle = GetTimeOfDayAsFractionOfDayPassed() * 2 * Mathf.PI;
        // Midnight maps to (0, 1) and 6:00 maps to (1, 0).
        return new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
    }
}
