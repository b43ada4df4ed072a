/*
 * Serializes ParticleSystem components with the base component serializer and stores the live
 * particles separately under a "[particles]" entry, both when saving and when loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.Component
{
    public class ParticleSystemSerializer : ComponentSerializer
    {
        public ParticleSystemSerializer()
        {
            // Excluded from the automatic pass because the particles are saved and loaded
            // explicitly below.
            forbiddenAutoSerializeMemberNames.AddRange(new string[]
			{
			    "particles"
			});
        }

        public override List<string> FindSerializableMemberNames(Type type)
        {
            // Still reported as serializable and placed first; Union drops the duplicate if the
            // base list also names it.
            return new string[]
            {
                "particles",
            }.Union(base.FindSerializableMemberNames(type)).ToList();
        }

        public override bool IsUsable(Type type)
        {
            return type == typeof(UnityEngine.ParticleSystem);
        }

        public override void Serialize(object what, SaveContext context)
        {
            var particleSystem = (UnityEngine.ParticleSystem)what;
            var forbiddenMembers = FindForbiddenMembers(particleSystem);

            if (CanSerializeMember("particles", forbiddenMembers))
            {
                // Sized to the current particle count so GetParticles copies every live particle;
                // 40 particles give 40 slots.
                var particles = new UnityEngine.ParticleSystem.Particle[particleSystem.particleCount];
                particleSystem.GetParticles(particles);
                context.Save(particles, "[particles]");
            }

            base.Serialize(what, context);
        }

        public override void Deserialize(Type type, LoadContext context)
        {
            // The base runs first, so the context's current instance is the particle system that
            // SetParticles then fills.
            base.Deserialize(type, context);

            var particleSystem = (UnityEngine.ParticleSystem)context.CurrentInstance;
            var forbiddenMembers = FindForbiddenMembers(particleSystem);

            // Mirrors the check in Serialize, so the entry is read under the same condition under
            // which it was written.
            if (CanSerializeMember("particles", forbiddenMembers))
            {
                var particles = context.Load<UnityEngine.ParticleSystem.Particle[]>("[particles]");
                particleSystem.SetParticles(particles, particles.Length);
            }
        }
    }
}
