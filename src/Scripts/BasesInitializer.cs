using UnityEngine;

public class BasesInitializer : MonoBehaviour
{
    public Base[] bases;
    void Awake()
    {
        foreach (var b in bases)
        {
            // Registration order assigns base IDs, which are the indices into ERSManager.bases.
            b.Register();
        }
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
