/*
 * Central dispatcher for the simulation, reached through a static Instance. It collects bases,
 * ambulances and hospitals as they register, spawns the ambulances in Awake and shares them among
 * bases in Start by each base's percentage. Each frame it hands queued requests, in arrival order,
 * to the nearest free ambulance. It then tracks each request through the served and at-hospital
 * stages that Ambulance reports. requestsServedInThisFrame is filled here and emptied by the
 * environment's reward step, and RelocateAnAmbulance is the only action the agent can take.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ERS manager
/// </summary>
public class ERSManager : MonoBehaviour
{
    public static ERSManager Instance { get; private set; }
    public Ambulance ambulancePrefab;
    public int AMBUALNCES_COUNT = 5;

    public List<Base> bases = new List<Base>();
    public List<Ambulance> ambulances = new List<Ambulance>();
    public List<Hospital> hospitals = new List<Hospital>();

    /// <summary>
    /// First in, first out: a request waits here until an ambulance is free for it.
    /// </summary>
    public Queue<Request> unservedRequests = new Queue<Request>();

    public HashSet<Request> beingServed = new HashSet<Request>();
    public HashSet<Request> beingTransportedToHospital = new HashSet<Request>();

    /// <summary>
    /// Collects the requests reached since the last reward computation. The environment reads this
    /// list and then clears it.
    /// </summary>
    public List<Request> requestsServedInThisFrame = new List<Request>();

    public int RegisterBase(Base b)
    {
        bases.Add(b);
        // Each ID equals the item's list position at registration time.
        return bases.Count - 1;
    }

    public int RegisterAmbulance(Ambulance a)
    {
        ambulances.Add(a);
        return ambulances.Count - 1;
    }

    public int RegisterHospital(Hospital h)
    {
        hospitals.Add(h);
        return hospitals.Count - 1;
    }

    public void RegisterRequest(Request r)
    {
        unservedRequests.Enqueue(r);
    }

    public void MarkAsServed(Request r)
    {
        r.InformAmbulanceArrived();
        beingServed.Remove(r);
        beingTransportedToHospital.Add(r);
        requestsServedInThisFrame.Add(r);
    }

    public void MarkAsReachedHospital(Request r)
    {
        r.InformReachedHospital();
        beingTransportedToHospital.Remove(r);
        r.Destroy();
    }

    void Awake()
    {
        if (Instance == null)
        {
            // Instance is set before the ambulances are instantiated, because each ambulance
            // registers with it in its own Awake.
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        for (int i = 0; i < AMBUALNCES_COUNT; i++)
        {
            Instantiate(ambulancePrefab);
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        var initialSum = 0;
        foreach (var b in bases)
        {
            initialSum += b.initialAllocationPercentage;
        }
        var nambulances = 0;
        int j = 0;
        foreach (var b in bases)
        {
            // Each base gets an integer share by weight, rounded down. Example: weights 100, 100,
            // 100 and 5 ambulances give 100*5/300 = 1 per base, which leaves 2 for the loop below.
            var n = b.initialAllocationPercentage * ambulances.Count / initialSum; // figure out sharing from finer pov 
            nambulances += n;
            // j carries over from one base to the next, so ambulances are handed out in contiguous
            // list order.
            for (; j < nambulances; j++)
            {
                AllocateAmbulance(b, ambulances[j]);
            }
        }

        int k = 0;
        // allocate remaining ambulances 
        if (nambulances < ambulances.Count)
        {
            // Each rounded-down share loses less than one ambulance, so fewer ambulances remain
            // than there are bases and k stays in range. In the example above, the last two go to
            // bases 0 and 1.
            for(; j < ambulances.Count; )
                AllocateAmbulance(bases[k++], ambulances[j++]);
        }
    }

    void AllocateAmbulance(Base b, Ambulance a)
    {
        if (a.currentBase == null)
        {
            // The ambulance is placed at the base's child named SpawnPoint only on its first
            // assignment. On later assignments it drives to the base instead.
            a.transform.position = b.transform.Find("SpawnPoint").position;
        }
        if (a.currentBase != null && a.currentBase != b)
        {
            // Removes the ambulance from the old base's set before it joins the new one, keeping
            // both sets consistent.
            a.currentBase.RemoveAmbulance(a);
        }
        a.AssignBase(b);
        b.AddAmbulance(a);
    }

    public void RelocateAnAmbulance(Base from, Base to)
    {
        if (from != to)
        {
            // Picks the source-base ambulance nearest the target base, ignoring any that are
            // already relocating. A busy ambulance can be chosen; this only changes the base it
            // later returns to.
            var amb = GetNearestAmbulanceToBase(to, from.allocatedAmbulances);
            if (amb != null)
            {
                AllocateAmbulance(to, amb);
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        ServeRequests();
    }

    void ServeRequests()
    {
        while (unservedRequests.Count > 0)
        {
            // Peek first, so the request stays queued when no ambulance is free. The loop then
            // stops, and requests behind it wait too.
            var request = unservedRequests.Peek();
            var nearestAmbulance = getNearestFreeAmbulance(request);
            if (nearestAmbulance == null)
            {
                break;
            }
            // Dispatch makes the ambulance busy, so the next iteration cannot choose it again.
            nearestAmbulance.Dispatch(request);
            request.InformAmbulanceAssigned(nearestAmbulance);
            unservedRequests.Dequeue();
            beingServed.Add(request);
        }
    }

    // in this simulation the distance between any two requests is being calculated keeping flat and disregarding all obstacles
    Ambulance getNearestFreeAmbulance(Request r)
    {
        // if there is no free ambulance then return null
        float sqDist = float.PositiveInfinity;
        Ambulance nearest = null;
        foreach (var ambulance in ambulances)
        {
            // Free means Idle, returning to base or relocating. Distance is straight-line squared
            // distance.
            if (!ambulance.IsBusy())
            {
                var newSqDist = (ambulance.transform.position - r.transform.position).sqrMagnitude;
                if (newSqDist < sqDist)
                {
                    nearest = ambulance;
                    sqDist = newSqDist;
                }
            }
        }
        return nearest;
    }

    Ambulance GetNearestAmbulanceToBase(Base b, HashSet<Ambulance> candidateAmbulances)
    {
        float sqDist = float.PositiveInfinity;
        Ambulance nearest = null;
        foreach (var ambulance in candidateAmbulances)
        {
            if(ambulance.state != Ambulance.State.Relocating)
            {
                var newSqDist = (ambulance.transform.position - b.transform.position).sqrMagnitude;
                if (newSqDist < sqDist)
                {
                    nearest = ambulance;
                    sqDist = newSqDist;
                }
            }
        }
        return nearest;
    }
}
