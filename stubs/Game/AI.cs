// Stand-in for the game's (Valheim's) monster AI: enemies by faction, the nearest enemy search and a
// monster that keeps a target.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    protected Character m_character;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.m_faction != b.m_faction;

    /// <summary>The nearest living enemy that is not marked to be skipped.</summary>
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other.IsDead() || other.m_aiSkipTarget || !IsEnemy(other)) continue;
            float distance = (other.transform.position - transform.position).sqrMagnitude;
            if (distance < bestDistance) { bestDistance = distance; best = other; }
        }
        return best;
    }
}

public sealed class MonsterAI : BaseAI
{
    private Character m_targetCreature;

    public Character GetTargetCreature() => m_targetCreature;

    private void Update() => UpdateTarget();

    /// <summary>Takes the nearest enemy while there is no live target.</summary>
    private void UpdateTarget()
    {
        if (m_targetCreature == null || m_targetCreature.IsDead()) m_targetCreature = FindEnemy();
    }

    public void SetTarget(Character attacker)
    {
        if (attacker != null) m_targetCreature = attacker;
    }
}
