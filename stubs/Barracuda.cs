// Stand-in for Unity Barracuda (Unity.Barracuda): NNModel is a blank placeholder asset; no network runs here.
using UnityEngine;

namespace Unity.Barracuda
{
    public class NNModel : Object { }
}
