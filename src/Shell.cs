using Photon.Pun;
using UnityEngine;

namespace RoiDesRats;

// The enemy's shell: the objects and components every enemy of the game has, built under
// Plugin.Holder so that nothing in it wakes up. The hierarchy is the one RatKingAI.Awake expects:
// root (EnemyParent) > Particles, and Enemy > Controller, Rigidbody > Collider, Visuals > Vision.
internal class Shell
{
    internal GameObject Prefab;
    internal EnemyParent Parent;
    internal Enemy Enemy;
    internal EnemyHealth Health;
    internal EnemyRigidbody Erb;
    internal CapsuleCollider Capsule;
    internal Transform Visuals, VisionT, Controller;
    ParticleSystem fur, blood;

    internal static Shell Make(string name)
    {
        var s = new Shell();
        s.Prefab = Child(Plugin.Holder.transform, name);
        s.Parent = s.Prefab.AddComponent<EnemyParent>();
        s.Parent.enemyName = name;
        // DifficultyTier 1..3 is the game's tier, which sizes the orb dropped on death.
        s.Parent.difficulty = (EnemyParent.Difficulty)(Plugin.CfgDifficulty.Value - 1);
        var particles = Child(s.Prefab.transform, "Particles").transform;
        s.fur = Child(particles, "Fur").AddComponent<ParticleSystem>();
        s.blood = Child(particles, "Blood").AddComponent<ParticleSystem>();

        // The enemy proper stays off until the game spawns it.
        var body = Child(s.Prefab.transform, "Enemy");
        body.SetActive(false);
        s.Parent.EnableObject = body;

        var controller = Child(body.transform, "Controller");
        s.Controller = controller.transform;
        s.Enemy = controller.AddComponent<Enemy>();
        controller.AddComponent<PhotonView>();
        s.Health = controller.AddComponent<EnemyHealth>();
        controller.AddComponent<EnemyStateSpawn>();
        s.Enemy.NavMeshAgent = controller.AddComponent<EnemyNavMeshAgent>();
        var follow = Child(s.Controller, "Follow Target").transform;
        follow.localPosition = new Vector3(0f, 0.3f, 0f);

        var rigid = Child(body.transform, "Rigidbody");
        rigid.layer = LayerMask.NameToLayer("PhysGrabObject");
        rigid.transform.localPosition = follow.localPosition;
        s.Erb = rigid.AddComponent<EnemyRigidbody>();
        s.Erb.rb = rigid.AddComponent<Rigidbody>();
        s.Erb.physGrabObject = rigid.AddComponent<PhysGrabObject>();
        s.Erb.followTarget = follow;
        var collider = Child(rigid.transform, "Collider");
        collider.layer = rigid.layer;
        s.Capsule = collider.AddComponent<CapsuleCollider>();

        s.Visuals = Child(body.transform, "Visuals").transform;
        s.VisionT = Child(s.Visuals, "Vision").transform;

        s.Enemy.EnemyParent = s.Parent;
        s.Enemy.Health = s.Health;
        s.Enemy.Rigidbody = s.Erb;
        s.Enemy.CenterTransform = rigid.transform;
        s.Parent.Enemy = s.Enemy;
        return s;
    }

    static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    // Colours of the fur and blood particles that burst on death.
    internal void ParticleColors(Color furColor, Color bloodColor)
    {
        var main = fur.main;
        main.startColor = furColor;
        main = blood.main;
        main.startColor = bloodColor;
    }
}
