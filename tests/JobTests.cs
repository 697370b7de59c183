// One test a job of the simulator, driven over UDP as an agent drives it, then the rules the jobs rest on.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

public class JobTests
{
    [Fact]
    public void InitAnswersAckThenSaysItIsAlreadyInitialized()
    {
        using var sim = new Simulator();
        // The constructor has already sent init, so this is the second one.
        Assert.Equal("Sorry! I am already initialized", sim.Ask("init"));
    }

    [Fact]
    public void SpaceSizesFollowTheScene()
    {
        using var sim = new Simulator();
        Assert.Equal("751", sim.Ask("observation_space_n"));
        // Nine actions, one for each ordered pair of the three bases.
        Assert.Equal("9", sim.Ask("action_space_n"));
    }

    [Fact]
    public void SameSeedGivesSameEpisode()
    {
        using var sim = new Simulator();
        var episodes = new[] { new List<float>(), new List<float>() };
        foreach (var episode in episodes)
        {
            Assert.Equal("ack", sim.Ask("seed 7"));
            episode.AddRange(sim.Reset());
            for (int i = 0; i < 180; i++)
            {
                episode.AddRange(sim.Step(0).observation);
            }
        }
        // Checks the first float of each of the 181 observations: the reset one and 180 steps.
        Assert.Contains(Enumerable.Range(0, 181), i => episodes[0][i * Simulator.ObservationLength] == 1f); // a request appeared
        Assert.Equal(episodes[0], episodes[1]);
        Assert.Equal("ack", sim.Ask("seed 8"));
        // A different seed must give a different episode.
        Assert.NotEqual(episodes[0], sim.Reset().Concat(Enumerable.Range(0, 180).SelectMany(i => sim.Step(0).observation)));
    }

    [Fact]
    public void ResetRestartsTheClockAndBuildsTheSceneAgain()
    {
        using var sim = new Simulator();
        var manager = ERSManager.Instance;
        // Moves ambulances away first, so that reset has something to undo.
        for (int i = 0; i < 30; i++)
        {
            sim.Step(1);
        }
        var observation = sim.Reset();
        Assert.NotSame(manager, ERSManager.Instance);
        // With five ambulances, 3, 1 and 1 per base; the entries are 83 floats apart.
        Assert.Equal(new[] { 0.6f, 0.2f, 0.2f }, new[] { observation[502], observation[585], observation[668] }); // ambulances per base
        Assert.InRange(observation[749], 0f, 0.01f); // sine of the time of day
    }

    [Fact]
    public void StepRelocatesAnAmbulanceAndChargesItsFuel()
    {
        using var sim = new Simulator();
        var (observation, reward, terminal, info) = sim.Step(1); // from base 1 to base 0
        Assert.Equal(Simulator.ObservationLength, observation.Length);
        Assert.Equal(0f, terminal);
        // One ambulance that is not idle costs 0.005 for the step.
        Assert.Equal(-0.005f, reward, 0.0001f);
        Assert.Equal("{\"base0\":4,\"base1\":0,\"base2\":1,\"ambs_idle\":4,\"ambs_relocating\":1,\"ambs_to_base\":0,\"ambs_to_request\":0,\"ambs_to_hospital\":0}", info);
        var moved = ERSManager.Instance.ambulances.Single(a => a.state == Ambulance.State.Relocating);
        for (int i = 0; i < 12; i++)
        {
            sim.Step(0);
        }
        Assert.Equal(Ambulance.State.Relocating, moved.state);
        // Base 1 is at x 2 and base 0 at x −2, so 4 units are 48 km; 12 steps cover 12 km, one
        // unit, leaving x at 1.
        Assert.Equal(1f, moved.transform.position.x, 0.001f); // 12 km of the 48 from base 1 to base 0
    }

    [Fact]
    public void NearestFreeAmbulanceTakesTheRequestToTheNearestHospitalAndGoesBack()
    {
        using var sim = new Simulator();
        var request = RequestsPool.Instance.requests[0];
        var states = new List<Ambulance.State>();
        Ambulance ambulance = null;
        // Runs until the ambulance heads back to base, with 600 steps as the limit.
        for (int i = 0; i < 600 && !states.Contains(Ambulance.State.InTransitToBase); i++)
        {
            sim.Step(0);
            if (ambulance == null && request.servicingAmbulance != null)
            {
                ambulance = request.servicingAmbulance;
                // The chosen ambulance is busy by now, so it is put back among the free ones for
                // the comparison.
                Assert.Same(ClosestTo(request, ERSManager.Instance.ambulances.Where(a => a == ambulance || !a.IsBusy())), ambulance);
            }
            if (ambulance != null && ambulance.state == Ambulance.State.WaitingAtRequestSite && !states.Contains(ambulance.state))
            {
                Assert.Equal(new Color(1f, 0.5f, 0f), request.GetComponent<SpriteRenderer>().color);
                Assert.Same(ClosestTo(request, ERSManager.Instance.hospitals), ambulance.currentHospital);
            }
            if (ambulance != null)
            {
                states.Add(ambulance.state);
            }
        }
        var expectedOrder = new[] { Ambulance.State.InTransitToRequest, Ambulance.State.WaitingAtRequestSite, Ambulance.State.InTransitToHospital, Ambulance.State.WaitingAtHospital, Ambulance.State.InTransitToBase };
        // Repeats are dropped, so only the changes of state are compared.
        Assert.Equal(expectedOrder, states.Where((s, i) => i == 0 || s != states[i - 1]));
        // Waits five steps at the site and five at the hospital.
        Assert.Equal(5, states.Count(s => s == Ambulance.State.WaitingAtRequestSite));
        Assert.Equal(5, states.Count(s => s == Ambulance.State.WaitingAtHospital));
        Assert.False(request.gameObject.activeSelf); // back in the pool
    }

    [Fact]
    public void EpisodeEndsAfterADayAndAStepAfterThatStillAnswers()
    {
        using var sim = new Simulator();
        sim.Reset(); // answered at minute 2
        int steps = 1;
        while (sim.Step(0).terminal == 0f && steps < 1500)
        {
            steps++;
        }
        Assert.Equal(1439, steps);
        // A step past the end still gets a full reply, and terminal stays 1.
        Assert.Equal(1f, sim.Step(0).terminal);
    }

    [Fact]
    public void RenderClosesAndOpensTheMainCamera()
    {
        using var sim = new Simulator();
        var camera = GameObject.Find("Main Camera").GetComponent<Camera>();
        Assert.Equal("ack", sim.Ask("render close"));
        Assert.False(camera.enabled);
        Assert.Equal("ack", sim.Ask("render"));
        Assert.True(camera.enabled);
    }

    [Fact]
    public void CloseQuitsThePlayer()
    {
        using var sim = new Simulator();
        Assert.Equal("Quitting", sim.Ask("close"));
        Assert.True(sim.Ended(5000));
    }

    [Fact]
    public void UnknownCommandIsRefused()
    {
        using var sim = new Simulator();
        Assert.Equal("Unknown Command", sim.Ask("fly"));
    }

    [Fact]
    public void SecondSimulatorBindsTheNextPort()
    {
        // Holding the starting port makes the simulator bind the next one.
        using var first = new UdpClient(new IPEndPoint(IPAddress.Any, Environment.startingPortNo));
        using var sim = new Simulator();
        Assert.Equal(Environment.startingPortNo + 1, sim.Port);
    }

    [Fact]
    public void RelocationSkipsTheSameBaseAnEmptyBaseAndRelocatingAmbulances()
    {
        using var sim = new Simulator();
        // Action 4 moves base 1 to itself, so the counts stay 3, 1, 1.
        Assert.StartsWith("{\"base0\":3,\"base1\":1,\"base2\":1,", sim.Step(4).info); // 1 to 1
        // Empties base 1.
        sim.Step(1);
        Assert.StartsWith("{\"base0\":4,\"base1\":0,\"base2\":1,", sim.Step(1).info); // base 1 is empty
        var relocating = ERSManager.Instance.ambulances.Single(a => a.state == Ambulance.State.Relocating);
        Assert.Contains("\"ambs_relocating\":2", sim.Step(3).info); // 0 to 1 takes an idle one, though the relocating one is nearer
        // The ambulance that was already relocating still goes to base 0.
        Assert.Same(ERSManager.Instance.bases[0], relocating.currentBase);
    }

    [Fact]
    public void RewardCountsEachRequestReachedByHowLongItWaitedLessFuel()
    {
        using var sim = new Simulator();
        var ambulances = ERSManager.Instance.ambulances;
        var waitedFor = new List<double>();
        var before = ambulances.Select(a => a.state).ToArray();
        // Stops once one request has been reached in under 30 and one in 30 to 60, or after a day
        // of steps.
        for (int i = 0; i < 1440 && !(waitedFor.Any(w => w < 30) && waitedFor.Any(w => w >= 30 && w < 60)); i++)
        {
            var reward = sim.Step(0).reward;
            // Counts only the ambulances that reached a site in this step, by comparing with the
            // states of the step before.
            var reached = ambulances.Where((a, n) => a.state == Ambulance.State.WaitingAtRequestSite && before[n] != a.state).Select(a => a.currentRequest.ServedIn).ToList();
            // For example, one request reached after 40 with three ambulances not idle gives 0.5 −
            // 0.015 = 0.485.
            var expected = reached.Sum(w => w < 30 ? 1f : w < 60 ? 0.5f : 0f) - 0.005f * ambulances.Count(a => a.state != Ambulance.State.Idle);
            Assert.Equal(expected, reward, 0.0001f);
            waitedFor.AddRange(reached);
            before = ambulances.Select(a => a.state).ToArray();
        }
        Assert.Contains(waitedFor, w => w < 30);
        Assert.Contains(waitedFor, w => w >= 30 && w < 60);
    }

    static T ClosestTo<T>(Request request, IEnumerable<T> candidates) where T : Component
    {
        // Squared distance gives the same order as distance, without a square root.
        return candidates.OrderBy(c => (c.transform.position - request.transform.position).sqrMagnitude).First();
    }
}
