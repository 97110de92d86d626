// Stand-in for Valheim's CraftingStation (not the real game code): a named station with a use distance and a build range.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public bool m_upgrader;
    public float m_useDistance = 2f;
    public float m_rangeBuild = 10f;

    // A ghost's station (a ZNetView without a ZDO) is not a station.
    void Awake()
    {
        var view = GetComponent<ZNetView>();
        if (view == null || view.IsValid()) m_allStations.Add(this);
    }
    void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var station in m_allStations)
            if (station != null && station.m_name == name && station.isActiveAndEnabled &&
                Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }
}
