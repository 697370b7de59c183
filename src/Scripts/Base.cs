/*
 * Holds a base's weight for the initial ambulance allocation and the set of ambulances now
 * assigned to it. ERSManager keeps that set in step with each ambulance's currentBase, and the ID
 * is the base's list index once Register is called.
 */
using System.Collections.Generic;
using UnityEngine;

public class Base : MonoBehaviour
{
    public int initialAllocationPercentage = 100;

    public int ID { get; private set; }

    public HashSet<Ambulance> allocatedAmbulances = new HashSet<Ambulance>();

    public void Register()
    {
        ID = ERSManager.Instance.RegisterBase(this);
        Debug.Log($"Registered base. id no: {ID}");
    }

    public void AddAmbulance(Ambulance a)
    {
        allocatedAmbulances.Add(a);
    }

    public void RemoveAmbulance(Ambulance a)
    {
        allocatedAmbulances.Remove(a);
    }


    // Update is called once per frame
    void Update()
    {

    }
}
