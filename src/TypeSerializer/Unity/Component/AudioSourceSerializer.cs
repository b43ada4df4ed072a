/*
 * Adds the AudioSource playing state to component serialization: it is stored under "[isPlaying]"
 * next to the base members, and on load it is restored by calling Play once the whole load has
 * completed. The constructor puts isPlaying on the forbidden auto-serialize list, while
 * FindSerializableMemberNames still reports it first.
 */
using System;
using System.Linq;
using SaveIt.TypeSerializer.Unity;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.Component {
	public class AudioSourceSerializer : ComponentSerializer {
		public AudioSourceSerializer() {
			// cant set playing state, which is done by the resource system or not
			forbiddenAutoSerializeMemberNames.AddRange(new[] { "isPlaying" });
		}

		public override bool IsUsable(Type type) {
			return type == typeof(AudioSource);
		}

		public override System.Collections.Generic.List<string> FindSerializableMemberNames(Type type) {
			return (new[] { "isPlaying" }).Union(base.FindSerializableMemberNames(type)).ToList();
		}

		public override void Serialize(object what, SaveContext context) {
			AudioSource audioSource = (AudioSource)what;

			var forbidden = FindForbiddenMembers(audioSource);
			if (CanSerializeMember("isPlaying", forbidden)) {
				context.Save(audioSource.isPlaying, "[isPlaying]");
			}

			base.Serialize(what, context);
		}

		public override void Deserialize(Type type, LoadContext context) {
			base.Deserialize(type, context);

			AudioSource audioSource = (AudioSource)context.CurrentInstance;

			var forbidden = FindForbiddenMembers(audioSource);
			// Short-circuiting skips reading the key when isPlaying is forbidden, which matches
			// Serialize writing nothing in that case; Play is deferred to LoadCompleted rather
			// than called now.
			if (CanSerializeMember("isPlaying", forbidden) && context.Load<bool>("[isPlaying]")) {
				context.LoadCompleted += obj => audioSource.Play();
			}
		}
	}
}
