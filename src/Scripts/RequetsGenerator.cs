using UnityEngine;

public class RequetsGenerator : MonoBehaviour
{
    public static RequetsGenerator Instance { get; private set; }

    public float requestsPerHour = 2; // we will say we get 2 requests every hour
    // Update is called once per frame
    void Update()
    {
        // With 2 requests per hour this is 1/1800 per second. At 60 seconds per frame that is
        // about a 0.033 chance each frame, and at most one request per frame.
        var reqsPerSec = (requestsPerHour / 60) / 60;
        var probaOfRequestEveryFrame = Game.Instance.simulatedSecondsPerFrame * reqsPerSec; // how many seconds in one frame / seconds in one request = prob of success
        var random = Game.Instance.Random;
        var r = (float)random.NextDouble();
        if ( r < probaOfRequestEveryFrame )
        {
            // The position is uniform within the generator's scaled rectangle, centred on the
            // generator.
            var pos = new Vector2(this.transform.position.x + transform.localScale.x * ((float)random.NextDouble() - 0.5f), this.transform.position.y + transform.localScale.y * ((float)random.NextDouble() - 0.5f));
            RequestsPool.Instance.CreateNew(pos);
        }
    }
}
