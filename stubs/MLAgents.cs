// Stand-in for Unity ML-Agents (Unity.MLAgents): the agent's decision cycle, its rewards and
// sensors. Neither a trainer nor a neural network can run here: the policy picks uniformly at
// random among the actions that the agent's mask leaves enabled. Not the real package.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Barracuda;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;
using UnityEngine;

namespace Unity.MLAgents
{
    public class Agent : MonoBehaviour
    {
        static readonly System.Random policy = new System.Random();
        List<ISensor> sensors;
        VectorSensor collectObservationsSensor;
        float m_Reward, m_CumulativeReward;

        // On enabling: the sensors of the agent's sensor components, then the one that
        // CollectObservations fills; then the first episode begins.
        protected virtual void OnEnable()
        {
            sensors = GetComponentsInChildren<SensorComponent>().SelectMany(c => c.CreateSensors()).ToList();
            collectObservationsSensor = new VectorSensor();
            sensors.Add(collectObservationsSensor);
            OnEpisodeBegin();
        }

        // A decision: the sensors observe, the mask is taken and the policy chooses the action.
        public void RequestDecision()
        {
            m_Reward = 0;
            foreach (ISensor sensor in sensors)
                sensor.Update();
            CollectObservations(collectObservationsSensor);
            var mask = new DiscreteActionMask(GetComponent<BehaviorParameters>().DiscreteBranchSize);
            WriteDiscreteActionMask(mask);
            int[] enabled = mask.EnabledActions();
            OnActionReceived(new ActionBuffers(new[] { enabled[policy.Next(enabled.Length)] }));
        }

        public void AddReward(float increment)
        {
            m_Reward += increment;
            m_CumulativeReward += increment;
        }

        // Sets this step's reward within the episode's cumulative reward.
        public void SetReward(float reward)
        {
            m_CumulativeReward += reward - m_Reward;
            m_Reward = reward;
        }

        public float GetCumulativeReward() => m_CumulativeReward;

        public void EndEpisode()
        {
            m_Reward = m_CumulativeReward = 0;
            OnEpisodeBegin();
        }

        public void EpisodeInterrupted() => EndEpisode();

        public void SetModel(string behaviorName, NNModel model, InferenceDevice inferenceDevice)
        {
            GetComponent<BehaviorParameters>().Model = model;
        }

        public virtual void OnEpisodeBegin() { }
        public virtual void CollectObservations(VectorSensor sensor) { }
        public virtual void WriteDiscreteActionMask(IDiscreteActionMask actionMask) { }
        public virtual void OnActionReceived(ActionBuffers actionBuffers) { }
        public virtual void Heuristic(in ActionBuffers actionsOut) { }
    }
}

namespace Unity.MLAgents.Policies
{
    public enum BehaviorType { Default, InferenceOnly }
    public enum InferenceDevice { Burst }

    public class BehaviorParameters : MonoBehaviour
    {
        public BehaviorType BehaviorType;
        public NNModel Model;
        public int DiscreteBranchSize = 96;
    }
}

namespace Unity.MLAgents.Actuators
{
    public struct ActionBuffers
    {
        public int[] DiscreteActions { get; }
        public ActionBuffers(int[] discreteActions) => DiscreteActions = discreteActions;
    }

    public interface IDiscreteActionMask
    {
        void SetActionEnabled(int branch, int actionIndex, bool isEnabled);
    }

    // One discrete branch; every action starts enabled.
    class DiscreteActionMask : IDiscreteActionMask
    {
        readonly bool[] enabled;
        public DiscreteActionMask(int branchSize) => enabled = Enumerable.Repeat(true, branchSize).ToArray();
        public void SetActionEnabled(int branch, int actionIndex, bool isEnabled) => enabled[actionIndex] = isEnabled;
        public int[] EnabledActions() => Enumerable.Range(0, enabled.Length).Where(i => enabled[i]).ToArray();
    }
}

namespace Unity.MLAgents.Sensors
{
    public interface ISensor
    {
        void Update();
    }

    public abstract class SensorComponent : MonoBehaviour
    {
        public abstract ISensor[] CreateSensors();
    }

    public class VectorSensor : ISensor
    {
        readonly List<float> observations = new List<float>();
        public void AddObservation(float observation) => observations.Add(observation);
        public void AddObservation(bool observation) => observations.Add(observation ? 1 : 0);
        public void Update() => observations.Clear();
    }

    // Keeps no history of observations here, since no network reads them: it updates the sensor it wraps.
    public class StackingSensor : ISensor
    {
        readonly ISensor m_WrappedSensor;
        public StackingSensor(ISensor wrapped) => m_WrappedSensor = wrapped;
        public void Update() => m_WrappedSensor.Update();
    }

    // A square grid of cells, one unit each, centred on its transform; a cell holds one channel a
    // detectable tag, set to 1 where an active object with that tag stands.
    public class GridSensorBase : ISensor
    {
        readonly Transform m_Center;
        readonly int m_GridSize;
        readonly string[] m_DetectableTags;
        readonly float[] m_PerceptionBuffer;

        public GridSensorBase(Transform center, int gridSize, string[] detectableTags)
        {
            m_Center = center;
            m_GridSize = gridSize;
            m_DetectableTags = detectableTags;
            m_PerceptionBuffer = new float[gridSize * gridSize * detectableTags.Length];
        }

        public void Update()
        {
            Array.Clear(m_PerceptionBuffer);
            foreach (GameObject o in Engine.Objects)
            {
                int channel = Array.IndexOf(m_DetectableTags, o.tag);
                int col = (int)Math.Floor(o.transform.position.x - m_Center.position.x + m_GridSize / 2f);
                int row = (int)Math.Floor(o.transform.position.z - m_Center.position.z + m_GridSize / 2f);
                if (o.activeSelf && channel >= 0 && col >= 0 && col < m_GridSize && row >= 0 && row < m_GridSize)
                    m_PerceptionBuffer[(row * m_GridSize + col) * m_DetectableTags.Length + channel] = 1;
            }
        }
    }

    public class GridSensorComponent : SensorComponent
    {
        public int GridSize = 8;
        public string[] DetectableTags;

        public override ISensor[] CreateSensors() =>
            new ISensor[] { new StackingSensor(new GridSensorBase(transform, GridSize, DetectableTags)) };
    }
}
