/*
 * Tracks one pooled emergency request from creation, through ambulance assignment and arrival, to
 * delivery at a hospital. Each stage is stamped with Game's simulated minutes. Create enqueues the
 * request with ERSManager, and Destroy hands it back to RequestsPool, which deactivates it and
 * calls Reset.
 */
using UnityEngine;

public class Request : MonoBehaviour
{
    public Ambulance servicingAmbulance;

    public double TimeOfCreation { get; private set; }
    public double TimeOfAmbulanceAllocation { get; private set; }
    public double TimeOfAmbulanceArrival { get; private set; }
    public double TimeOfClosure { get; private set; }
    
    public double ServedIn { get; private set; }

    /// <summary>
    /// Minutes since creation. The value only has meaning while the request is active, since Reset
    /// zeroes the creation time.
    /// </summary>
    public float Age { get { return (float)(Game.Instance.Minutes - TimeOfCreation); } }

    public Color colorWhenNotServed = new Color(1f, 0f, 0f);
    public Color colorOnBeingServed = new Color(1f, 0.5f , 0f);

    public void Reset()
    {
        servicingAmbulance = null;
        // Undoes the reparenting to the ambulance that happens on arrival.
        transform.SetParent(RequestsPool.Instance.transform);
        TimeOfCreation = 0;
        TimeOfAmbulanceAllocation = 0;
        TimeOfAmbulanceArrival = 0;
        TimeOfClosure = 0;
        ServedIn = 0;
    }

    public void Create()
    {
        servicingAmbulance = null;
        TimeOfCreation = Game.Instance.Minutes;
        Register();
    }

    void Register()
    {
        ERSManager.Instance.RegisterRequest(this);
    }

    // Update is called once per frame
    void Update()
    {
        if(servicingAmbulance == null)
        {
            GetComponent<SpriteRenderer>().color = colorWhenNotServed;
        }
        else
        {
            GetComponent<SpriteRenderer>().color = colorOnBeingServed;
        }
    }

    public void InformAmbulanceAssigned(Ambulance a)
    {
        servicingAmbulance = a;
        TimeOfAmbulanceAllocation = Game.Instance.Minutes;
    }

    public void InformAmbulanceArrived()
    {
        TimeOfAmbulanceArrival = Game.Instance.Minutes;
        // Minutes from creation to arrival; the reward is based on this value.
        ServedIn = TimeOfAmbulanceArrival - TimeOfCreation;
    }

    public void InformReachedHospital()
    {
        TimeOfClosure = Game.Instance.Minutes;
    }

    public void Destroy()
    {
        RequestsPool.Instance.Return(this);
    }
}
