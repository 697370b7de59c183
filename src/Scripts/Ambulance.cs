/*
 * Drives one simulated ambulance through a state machine. Update moves it each frame toward the
 * target its state names. Trigger contacts in OnTriggerStay2D detect arrival and switch the state,
 * and per-frame timers end the waits at the request site and the hospital. ERSManager supplies the
 * request through Dispatch and the base through AssignBase, and this class tells it when a request
 * is reached and when it is delivered. Positions are in scene units and time is in simulated
 * seconds taken from Game.
 */
using UnityEngine;

public class Ambulance : MonoBehaviour
{
    public Request currentRequest;
    public Base currentBase;
    public Hospital currentHospital;
    public State state;

    /// <summary>
    /// Simulated seconds spent in the current wait. Each is set to zero when the matching trigger
    /// arrival happens, and is compared with the minutes field times 60.
    /// </summary>
    int secondsSpentAtHospital;
    int secondsSpentAtRequestSite;

    public float drivingSpeed = 60; // kms per hour

    public float kmsPerLitre = 10;

    public float minutesAtRequestSite = 5; //minutes

    public float minutesAtHospital = 5; //minutes

    /// <summary>
    /// Scene units the ambulance may move this frame. It is recomputed at the start of every Update
    /// and is also read by the environment's fuel penalty.
    /// </summary>
    public float MovePerFrame { get; private set; } // this is unitys speed

    public int ID { get; private set; }

    void Awake()
    {
        // ERSManager.Instance must already be set when this runs. The returned ID is this
        // ambulance's index in the manager's list.
        ID = ERSManager.Instance.RegisterAmbulance(this);
        Debug.Log($"Registered ambulance. id no: {ID}");
    }

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // Converts km/h into units per frame. With 60 km/h, 12 km per unit and 60 simulated
        // seconds per frame: 60/12 = 5 units per hour, /3600 ≈ 0.00139 units per second, times 60
        // ≈ 0.083 units (1 km) per frame.
        MovePerFrame = drivingSpeed  * (1f/Game.Instance.simulatedKmsPerUnit);
        MovePerFrame /= 3600f; // now it is kms per second
        MovePerFrame *= Game.Instance.simulatedSecondsPerFrame;
        switch (state)
        {
            case State.Idle:
                // An idle ambulance that is not touching its base's collider starts driving there,
                // for example after being given a new base.
                if (!atBase())
                {
                    state = State.Relocating;
                }
                break;
            case State.InTransitToBase:
                moveTowards(currentBase.transform.position);
                break;
            case State.Relocating:
                moveTowards(currentBase.transform.position);
                break;
            case State.InTransitToRequest:
                moveTowards(currentRequest.transform.position);
                break;
            case State.InTransitToHospital:
                moveTowards(currentHospital.transform.position);
                break;
            case State.WaitingAtHospital:
                secondsSpentAtHospital += Game.Instance.simulatedSecondsPerFrame;
                // With the default 5 minutes and 60 simulated seconds per frame, this wait ends
                // after 5 frames.
                if (secondsSpentAtHospital >= minutesAtHospital * 60f)
                {
                    currentRequest = null;
                    state = State.InTransitToBase;
                    currentHospital = null;
                }
                break;
            case State.WaitingAtRequestSite:
                secondsSpentAtRequestSite += Game.Instance.simulatedSecondsPerFrame;
                if (secondsSpentAtRequestSite >= minutesAtRequestSite * 60f)
                {
                    // The hospital was chosen on arrival at the site. The request stays parented
                    // to the ambulance, so it travels along.
                    state = State.InTransitToHospital;
                }
                break;
        }
    }

    // assuming this is a 2D world

    void moveTowards(Vector3 position)
    {
        var delta = position - transform.position;
        // Clamping the planar offset to MovePerFrame keeps the step from overshooting the target,
        // and z is left unchanged. Arrival is detected by trigger contact, not by reaching the
        // exact position.
        var dir = Vector2.ClampMagnitude(new Vector2(delta.x, delta.y), MovePerFrame);
        transform.position += new Vector3(dir.x, dir.y);
    }

    private void FixedUpdate()
    {
        
    }

    bool atBase()
    {
        // Both this object and the base must carry a Collider2D.
        return GetComponent<Collider2D>().IsTouching(currentBase.GetComponent<Collider2D>());
    }

    private void OnTriggerStay2D(Collider2D collision)
    {

        var other = collision.gameObject;
        // This callback fires every physics step while the colliders overlap. The state checks
        // stop an arrival from being handled twice.
        if(currentRequest !=null && other == currentRequest.gameObject && state == State.InTransitToRequest)
        {
            state = State.WaitingAtRequestSite;
            secondsSpentAtRequestSite = 0;
            // Reparenting makes the request marker move with the ambulance to the hospital.
            currentRequest.transform.SetParent(transform);
            ERSManager.Instance.MarkAsServed(currentRequest);

            currentHospital = FindNearestHospital();
            if(currentHospital == null)
            {
                Debug.LogError("There are no hospitals!!");
            }
        }
        if(currentHospital !=  null && other == currentHospital.gameObject && state == State.InTransitToHospital)
        {
            state = State.WaitingAtHospital;
            secondsSpentAtHospital = 0;
            // The manager returns the request to the pool before the reference is dropped here.
            // The pool deactivates it and parents it back under itself.
            ERSManager.Instance.MarkAsReachedHospital(currentRequest);
            currentRequest = null;
        }
        if (other == currentBase.gameObject)
        {
            // Only return and relocation trips end at the base. Passing over it on any other trip
            // changes nothing.
            if (state == State.InTransitToBase || state == State.Relocating)
            {
                state = State.Idle;
            }
        }
    }

    Hospital FindNearestHospital()
    {
        Hospital nearest = null;
        var sqrDist = float.PositiveInfinity;
        foreach (var hospital in ERSManager.Instance.hospitals)
        {
            // Squared distance keeps the same ordering as distance without needing a square root.
            // On a tie, the earlier hospital in the list wins.
            var newDist = (transform.position-hospital.transform.position).sqrMagnitude;
            if( newDist < sqrDist)
            {
                nearest = hospital;
                sqrDist = newDist;
            }
        }
        return nearest;
    }

    public void Dispatch(Request request)
    {
        // Dispatching a busy ambulance is rejected with a logged error and changes nothing.
        if (!IsBusy())
        {
            currentRequest = request;
            state = State.InTransitToRequest;
        }
        else
        {
            Debug.LogError("Invalid dispatch request!!! The ambulance is busy right now");
        }
    }

    public void AssignBase(Base b)
    {
        currentBase = b;
    }

    public bool IsBusy()
    {
        // Idle, returning and relocating ambulances all count as free, so a dispatch can redirect
        // one that is already on its way to a base.
        return state != State.Idle && state != State.InTransitToBase && state != State.Relocating;
    }
    public enum State
    {
        Idle,
        InTransitToRequest,
        WaitingAtRequestSite,
        InTransitToHospital,
        WaitingAtHospital,
        InTransitToBase,
        Relocating
    }
}
