/*
 * Exposes the simulation as a reinforcement-learning environment over UDP. Start binds the first
 * free port from startingPortNo, then blocks until an init message arrives. After that, Update
 * blocks each frame reading plain-text commands until a step, reset or close lets the frame run
 * on. A step applies one relocation action and sets a flag, so the reply (observation, reward,
 * terminal flag and info) is built on a later Update, after the simulation has advanced. A reset
 * reloads the scene and replies with an observation only, and every reply goes to the source of
 * the last message received.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

public class Environment : MonoBehaviour
{
    /// <summary>
    /// This object persists across scene reloads through DontDestroyOnLoad, and any second copy
    /// destroys itself.
    /// </summary>
    static Environment instance;

    public const int startingPortNo = 7710;
    public const int maxPortNo = 8000;
    /// <summary>
    /// The number of Updates skipped after a reset, so the reloaded scene has run before an
    /// observation is built.
    /// </summary>
    const int FRAMES_TO_SKIP_ON_RESET = 1;

    IPEndPoint ipep;
    UdpClient socket;
    IPEndPoint sender;
    bool stepping = false; // waiting for python to call step()
    bool quitting = false; // waiting for python to call close()
    bool reseting = false; // waiting for python to call reset()
    /// <summary>
    /// Set by each step reply and cleared by reset. A step that arrives while it is set only logs
    /// an error, and the action is still applied.
    /// </summary>
    bool isTerminal = false;
    int skipFrames = 0;

    public float fullRewardDeadline = 30f; // minutes
    public float fuelPenaltyPerLitre = 0.05f; // penalty per litre of fuel consumption

    void Awake()
    {
        DontDestroyOnLoad(gameObject);
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            DestroyObject(gameObject);
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        // Tries ports 7710 up to 7999 until one binds. The loop condition stops at the first
        // success.
        for (int portNo = startingPortNo; socket == null && portNo < maxPortNo; portNo++)
        {
            try
            {
                ipep = new IPEndPoint(IPAddress.Any, portNo);
                socket = new UdpClient(ipep);
                Debug.Log($"ERS Simulator bound to port {portNo}");
                System.Console.WriteLine($"ERS Simulator bound to port {portNo}");
            }
            catch (SocketException)
            {
                // do nothing. try the next port
            }
        }

        if (socket == null)
        {
            var msg = "FATAL: Failed to bind to any port number. Quitting!!";
            Debug.LogError(msg);
            System.Console.WriteLine(msg);
            quitting = true;
            Application.Quit();
        }

        // Receive overwrites this with each message's source, so replies always go to the last
        // sender.
        sender = new IPEndPoint(IPAddress.Any, 0);

        // Blocks the main thread. Any message other than init is ignored, and init is then
        // acknowledged.
        while (GetMessage() != "init") { } // initial wait. should receive init.
        ReplyAck();
    }

    // Update is called once per frame
    void Update()
    {
        // Gives the scene loaded by reset its frame before anything is replied.
        if (skipFrames > 0)
        {
            skipFrames--;
            return;
        }

        // Replies to the command accepted on an earlier Update, now that at least one frame has
        // passed.
        if (stepping || reseting)
        {
            byte[] currentObservation = GetCurrentObservation();
            if (reseting)
            {
                ReplyObservation(currentObservation);
                reseting = false;
            }
            if (stepping)
            {
                float reward = GetCurrentReward();
                if (reward > 0) { Debug.Log($"reward: {reward}"); }
                string extraInfo = GetExtraInfo();
                isTerminal = GetIsTerminal();
                // Step reply layout: the observation bytes, then reward and terminal flag as two
                // 4-byte floats, then the ASCII info text.
                ReplyObservation(currentObservation, reward, isTerminal, extraInfo);
                stepping = false;
            }
        }

        // waiting for next step() or reset()
        while (!stepping && !quitting && !reseting)
        {
            // Commands are space-separated and only the first argument is used. The loop blocks on
            // the socket until a command sets one of the three flags.
            string[] query = GetMessage().Split(' ');
            string cmd = query[0];
            string arg = query.Length > 1 ? query[1] : null;


            switch (cmd)
            {
                case "init":
                    ReplyMessage("Sorry! I am already initialized");
                    break;
                case "reset":
                    {
                        // Reloads the scene and resets the clocks. The reply waits until the
                        // skipped frame has passed.
                        Game.Instance.Restart();
                        skipFrames = FRAMES_TO_SKIP_ON_RESET;
                        reseting = true;
                        isTerminal = false;
                        break;
                    }
                case "seed":
                    // int.Parse throws on a missing or non-numeric argument, and the same holds
                    // for step below.
                    int seed = int.Parse(arg);
                    Game.Instance.SetRandomSeed(seed);
                    ReplyAck();
                    break;
                case "step":
                    if (isTerminal)
                    {
                        Debug.LogError("WTH! how dare agent call step after episode has ended without calling restart?");
                    }
                    int action = int.Parse(arg);
                    // The action is applied now, and its effect shows in the observation sent on a
                    // later Update.
                    Act(action);               
                    stepping = true;
                    break;
                case "render":
                    GameObject mainCamera = GameObject.Find("Main Camera");
                    // The argument close disables rendering on the main camera. Any other value,
                    // including a missing one, enables it.
                    mainCamera.GetComponent<Camera>().enabled = !("close".Equals(arg));
                    ReplyAck();
                    break;
                // none is what GetMessage returns when no data comes back, so it is ignored.
                case "none":
                    break;
                case "close":
                    ReplyMessage("Quitting");
                    socket.Close();
                    Application.Quit();
                    // This flag ends the wait loop, because Application.Quit does not stop this
                    // method.
                    quitting = true;
                    break;
                case "observation_space_n":
                    // The length is counted in floats, found by building a current observation.
                    ReplyMessage("" + GetObservationSpaceLength());
                    break;
                case "action_space_n":
                    ReplyMessage("" + GetActionSpaceLength());
                    break;
                default:
                    Debug.LogError("Unrecognized message");
                    ReplyMessage("Unknown Command");
                    break;
            }
        }
    }

    private string GetMessage()
    {
        byte[] data = socket.Receive(ref sender);
        if (data != null)
        {
            // Each datagram is read as ASCII text.
            string message = Encoding.ASCII.GetString(data, 0, data.Length);
            return message;
        }
        return "none";
    }

    private void ReplyMessage(byte[] message)
    {
        socket.Send(message, message.Length, sender);
    }
    private void ReplyMessage(string msg)
    {
        var echo = Encoding.ASCII.GetBytes(msg);
        socket.Send(echo, echo.Length, sender);
    }

    private void ReplyAck()
    {
        var echo = Encoding.ASCII.GetBytes("ack");
        socket.Send(echo, echo.Length, sender);
    }

    private void ReplyObservation(byte[] currentObservation, float reward, bool isTerminal, string extraInfo)
    {
        byte[] infoBytes = Encoding.ASCII.GetBytes(extraInfo);
        // The 8 extra bytes hold the two floats written next.
        byte[] message = new byte[currentObservation.Length + infoBytes.Length + 8];
        System.Buffer.BlockCopy(currentObservation, 0, message, 0, currentObservation.Length);
        // The floats are copied in the machine's native byte order.
        System.Buffer.BlockCopy(new[] { reward, isTerminal ? 1.0f : 0.0f }, 0, message, currentObservation.Length, 8);
        System.Buffer.BlockCopy(infoBytes, 0, message, currentObservation.Length + 8, infoBytes.Length);
        ReplyMessage(message);
    }

    private void ReplyObservation(byte[] currentObservation)
    {
        ReplyMessage(currentObservation);
    }

    private byte[] GetCurrentObservation()
    {
        var observation = new List<float>();
        // Writes five floats per pool slot, in pool order. An active request gives 1, its age in
        // hours, whether an ambulance is assigned, and x and y divided by 5. An inactive slot
        // gives five zeros, so the count always equals the pool size.
        foreach (var r in RequestsPool.Instance.requests)
        {
            if (r.gameObject.activeSelf)
            {
                var age = r.Age / 60f; // in hours
                var allocated = r.servicingAmbulance == null ? 0 : 1;
                var x = r.transform.position.x / 5f;
                var y = r.transform.position.y / 5f;
                observation.AddRange(new[] { 1f, age, allocated, x, y });
            }
            else
            {
                observation.AddRange(new float[5]);
            }

        }
        // For each base: its position divided by 5 and its share of AMBUALNCES_COUNT, then a
        // 16-float block for every ambulance. Each ambulance therefore appears once per base.
        foreach (var b in ERSManager.Instance.bases)
        {
            observation.AddRange(new[] { b.transform.position.x / 5f, b.transform.position.y / 5f});
            observation.Add((float)b.allocatedAmbulances.Count/ERSManager.Instance.AMBUALNCES_COUNT);
            foreach (var a in ERSManager.Instance.ambulances)
            {
                // This membership flag marks whether the ambulance belongs to the current base.
                if (b.allocatedAmbulances.Contains(a))
                {
                    observation.Add(1f);
                }
                else
                {
                    observation.Add(0f);
                }
                // One-hot encoding over the 7 Ambulance states.
                var stateVector = new float[System.Enum.GetValues(typeof(Ambulance.State)).Length];
                stateVector[(int)a.state] = 1f;

                var temp = new float[2];

                observation.AddRange(stateVector);
                observation.AddRange(new[] { a.transform.position.x/5f, a.transform.position.y/5f});
                // Every ambulance must have a base at this point. A missing request or hospital
                // position is written as two zeros, giving a block of 1 flag + 7 states + 4
                // position pairs = 16 floats.
                observation.AddRange(new[] { a.currentBase.transform.position.x / 5f, a.currentBase.transform.position.y / 5f });
                if(a.currentRequest != null)
                {
                    observation.AddRange(new[] { a.currentRequest.transform.position.x / 5f, a.currentRequest.transform.position.y / 5f });
                }
                else
                {
                    observation.AddRange(temp);
                }
                if (a.currentHospital != null)
                {
                    observation.AddRange(new[] { a.currentHospital.transform.position.x / 5f, a.currentHospital.transform.position.y / 5f });
                }
                else
                {
                    observation.AddRange(temp);
                }
            }
        }
        // Time of day is sent as sine and cosine, so the end of one day sits next to the following
        // midnight.
        var ts = Game.Instance.GetTimeOfDayAsPointOnCircle();
        observation.Add(ts.x);
        observation.Add(ts.y);
        // Example size: 100 pool slots, 2 bases and 5 ambulances give 500 + 2*(3 + 16*5) + 2 = 668
        // floats, or 2672 bytes.
        var tmp = observation.ToArray();
        byte[] bytes = new byte[tmp.Length * 4];
        System.Buffer.BlockCopy(tmp, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private float GetCurrentReward()
    {
        var reward = 0f;
        // Scores each request reached since the previous reward by the minutes from creation to
        // arrival. With the 30-minute deadline, 20 minutes earns 1, 45 earns 0.5 and 70 earns
        // nothing.
        foreach(var r in ERSManager.Instance.requestsServedInThisFrame)
        {
            if (r.ServedIn < fullRewardDeadline)
            {
                reward += 1f;
            }
            else if(r.ServedIn < 2 * fullRewardDeadline)
            {
                reward += 0.5f;
            }
            else
            {
                reward += 0f;
            }
        }

        // Clearing the list here makes each arrival count only once.
        ERSManager.Instance.requestsServedInThisFrame.Clear();
        // penalty for ambulance moving (due to not being at a base or being positioned at a wrong base)

        foreach(var a in ERSManager.Instance.ambulances)
        {
            // Every ambulance that is not Idle is charged one frame of driving, including those
            // waiting at a site or a hospital. With the defaults, 1/12 unit times 12 km = 1 km, so
            // 1 * 0.05 / 10 = 0.005 is subtracted.
            if(a.state != Ambulance.State.Idle)
            {
                var kmsMovedInThisFrame = a.MovePerFrame * Game.Instance.simulatedKmsPerUnit;
                reward -= (kmsMovedInThisFrame * fuelPenaltyPerLitre) / a.kmsPerLitre;
            }
        }       

        return reward;
    }

    private bool GetIsTerminal()
    {
        // The episode ends once more than one simulated day has passed. At 60 simulated seconds
        // per frame, that is the 1441st Game update after the clock was zeroed.
        return Game.Instance.Minutes > 24 * 60;
    }

    private string GetExtraInfo()
    {
        // Builds JSON text such as {"base0":3,"base1":2,"ambs_idle":4,...}. Ambulances in the two
        // waiting states are not counted under any key.
        StringBuilder sb = new StringBuilder();
        sb.Append("{");
        int i;
        for (i = 0; i < ERSManager.Instance.bases.Count; i++)
        {
            var b = ERSManager.Instance.bases[i];
            sb.Append($"\"base{ b.ID }\":{b.allocatedAmbulances.Count},");
        }
        int idle = 0;
        int toBase = 0;
        int toHospital = 0;
        int toRequest = 0;
        int relocating = 0;
        foreach (var a in ERSManager.Instance.ambulances)
        {
            switch (a.state)
            {
                case Ambulance.State.Idle:
                    idle++;
                    break;
                case Ambulance.State.Relocating:
                    relocating++;
                    break;
                case Ambulance.State.InTransitToBase:
                    toBase++;
                    break;
                case Ambulance.State.InTransitToHospital:
                    toHospital++;
                    break;
                case Ambulance.State.InTransitToRequest:
                    toRequest++;
                    break;
            }
        }
        sb.Append($"\"ambs_idle\":{idle},");
        sb.Append($"\"ambs_relocating\":{relocating},");
        sb.Append($"\"ambs_to_base\":{toBase},");
        sb.Append($"\"ambs_to_request\":{toRequest},");
        sb.Append($"\"ambs_to_hospital\":{toHospital}");
        sb.Append("}");
        return sb.ToString();
    }

    void Act(int action)
    {
        int nbase = ERSManager.Instance.bases.Count;
        // Each action encodes a pair of bases: the target is action / nbase and the source is
        // action % nbase. With 3 bases, action 5 moves an ambulance from base 2 to base 1, and
        // actions 0, 4 and 8 change nothing.
        var to = ERSManager.Instance.bases[action / nbase];
        var from = ERSManager.Instance.bases[action % nbase];
        ERSManager.Instance.RelocateAnAmbulance(from, to);
    }

    private int GetObservationSpaceLength()
    {
        return GetCurrentObservation().Length / 4;
    }

    private int GetActionSpaceLength()
    {
        // There is one action for every ordered pair of bases, including the pairs that change
        // nothing.
        return ERSManager.Instance.bases.Count*ERSManager.Instance.bases.Count;
    }
}
