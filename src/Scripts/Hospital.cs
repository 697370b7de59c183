using UnityEngine;

public class Hospital : MonoBehaviour
{
    public int ID { get; private set; }

    void Awake()
    {
        // The ID is this hospital's index in ERSManager.hospitals. ERSManager.Instance must
        // already be set.
        ID = ERSManager.Instance.RegisterHospital(this);
        Debug.Log($"Registered hospital. id no: {ID}");
    }

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
