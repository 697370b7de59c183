/*
 * Preallocates a fixed ring of inactive requests at a far-off stash point and reuses them, so no
 * request objects are created or destroyed during an episode. CreateNew activates the slot at a
 * cursor that cycles through the array. Return deactivates and resets a request so its slot can be
 * used again.
 */
using UnityEngine;

public class RequestsPool : MonoBehaviour
{
    public static RequestsPool Instance { get; private set; }

    public Request requestPrefab;

    public Request[] requests;

    int nextPooledRequestID = 0;
    public int maximumRequests = 100;

    public Vector2 stashPoint = new Vector2(-100, -100);

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        requests = new Request[maximumRequests];
        for (int i = 0; i < maximumRequests; i++)
        {
            requests[i] = Instantiate(requestPrefab, stashPoint, Quaternion.identity);
            requests[i].gameObject.SetActive(false);
            requests[i].Reset();
        }        
    }

    public Request CreateNew(Vector2 position)
    {
        var req = requests[nextPooledRequestID];
        // Slots are taken strictly in ring order. If the slot under the cursor is still active,
        // null is returned and the cursor stays put, even when other slots are free.
        if (req.gameObject.activeSelf)
        {
            Debug.LogError("No more requests can be created right now");
            return null;
        }
        nextPooledRequestID = (nextPooledRequestID + 1) % maximumRequests;
        // The position is set before Create, so the request is queued at the place where it
        // appears.
        req.gameObject.transform.position = position;
        req.gameObject.SetActive(true);
        req.Create();
        return req;
    }

    public void Return(Request r)
    {
        r.gameObject.SetActive(false);
        r.Reset();
    }

    // Update is called once per frame
    void Update()
    {

    }
}
