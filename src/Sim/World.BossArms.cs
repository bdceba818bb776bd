/*
 * After a boss acts, the shots, bombs and shot events it just created are moved onto its arm pose.
 * The code also builds three-phase boss kits, spawns capped reinforcements, and steps a point out
 * of walls. ArmsAfter is given the bullet, bomb and event counts from before the action, so it
 * only looks at entries added since. Each moved item is pulled onto a muzzle point, clamped to a
 * reach toward the player. If anything moved or fired, the arm animation state (armT, armDir,
 * armN) is reset.
 */
using UnityEngine;
namespace Rogue.Sim {
	public partial class World {
		// After a boss acts: the shots it just made start where its arm pose holds them.
		void ArmsAfter (Enemy e, Vector2 torso, int b0, int m0, int ev0, bool tele0) {
			if (Animal(e)) return;
			BossArm a = ArmOf(e); if (a.hold == ArmHold.Rest) return;
			Vector2 aim = e.aim.sqrMagnitude > .01f ? e.aim.normalized : Vector2.down;
			// Reach is the distance to the player's torso minus .55, but never below .35. With the
			// player 3 units away, reach is 2.45; at 0.5 away it is .35.
			float want = (Torso(player, 1f) - torso).magnitude, reach = Mathf.Max(.35f, want - .55f);
			// Rest has already returned, so hip is false only for Raise and Push.
			bool hip = a.hold != ArmHold.Rest && a.hold != ArmHold.Raise && a.hold != ArmHold.Push;
			bool any = false; Vector2 ahead = aim, settle = torso; bool moved = false;
			// A Ground hold whose telegraph starts this step locks gunDir to the aim.
			if (a.hold == ArmHold.Ground && !tele0 && e.telegraph) e.gunDir = aim;
			Vector2 up = e.gunDir.sqrMagnitude > .01f ? e.gunDir.normalized : aim;
			// Mathf.Min keeps the start index valid if the list shrank below b0.
			for (int i = Mathf.Min(b0, bullets.Count); i < bullets.Count; i++) { var b = bullets[i];
				if (!b.enemy || b.dead) continue; Vector2 rel = b.pos - torso;
				// A squared distance of 1.05 limits this to shots within about 1.02 units of the
				// torso.
				if (rel.sqrMagnitude > 1.05f) continue; float sp = b.vel.magnitude;
				// Slow shots are never moved. In a Spin hold, the first one more than .2 from the
				// torso sets the arm direction.
				if (sp < 1f) { if (a.hold == ArmHold.Spin && rel.sqrMagnitude > .04f && !any) { any = true; ahead = rel.normalized; e.gunDir = ahead; } continue; }
				if (b.wait > 0f) continue; Vector2 d = b.vel / sp; if (!any) { any = true; ahead = d; }
				if (!hip) continue;
				Vector2 keep; Vector2 muzzle; int side;
				switch (a.hold) {
				case ArmHold.Aim: case ArmHold.Hip: case ArmHold.Up: keep = a.follow || Vector2.Angle (d, aim) > 65 ? d : aim; if (a.hold == ArmHold.Up) keep = Vector2.up;
					muzzle = ArmMuzzle (e, a, keep, 1); e.gunDir = keep; break;
				case ArmHold.Twin: float turn = aim.x * d.y - aim.y * d.x;
					// The side comes from the sign of the cross product of aim and d. When the
					// shot is almost parallel (|turn| < .02), the side flips from the last
					// armSide.
					side = Mathf.Abs (turn) < .02f ? (e.armSide >= 0 ? -1 : 1) : turn > 0f ? 1 : -1; keep = a.follow ? d : aim; muzzle = ArmMuzzle (e, a, keep, side);
					if (side > 0) e.gunDir = keep; else e.gunDir2 = keep; e.armSide = side; break;
				case ArmHold.Throw: keep = d; muzzle = ArmMuzzle (e, a, d, 1); e.gunDir = d; break;
				case ArmHold.Ground: keep = d; muzzle = ArmMuzzle (e, a, up, 1); break; // a shot on the floor is no aim change
				case ArmHold.Thrust: keep = Vector2.Angle (d, aim) > 65 ? d : aim; muzzle = keep == aim ? ArmMuzzle (e, a, aim, 1) : torso + d * .6f; break;
				default: keep = d; muzzle = torso + d * ArmReach (a); if (a.follow) e.gunDir = d; break;
				}
				// This adds rel's offset across keep, so a fan of shots keeps its spread. For keep
				// (1,0) and rel (.3,.2), it adds (0,.2).
				muzzle += rel - keep * Vector2.Dot (rel, keep);
				Vector2 onArm = muzzle - torso; float have = onArm.magnitude; if (have > reach) muzzle = torso + onArm / have * reach;
				// A muzzle inside a wall leaves the bullet where it was.
				if (SolidAt (muzzle)) continue;
				// The bullet is re-aimed at a point on its old path, keeping its speed. The
				// velocity is left alone if that point is within .2 of the muzzle.
				Vector2 line = b.pos + d * Mathf.Max (want, (muzzle - torso).magnitude + .6f);
				if ((line - muzzle).sqrMagnitude > .04f) b.vel = (line - muzzle).normalized * sp; b.pos = muzzle; moved = true; settle = muzzle;
			}
			for (int i = Mathf.Min(m0, bombs.Count); i < bombs.Count; i++) { var bz = bombs[i];
				if (bz.byPlayer || bz.dead) continue; any = true; ahead = bz.to - torso; if (ahead.sqrMagnitude > .01f) ahead = ahead.normalized; else ahead = aim;
				// Only bombs near the torso with a duration of at least .2 are moved, and only for
				// Throw and Ground holds.
				if (bz.dur < .2f || (bz.from - torso).sqrMagnitude > 1.05f) continue; if (a.hold != ArmHold.Throw && a.hold != ArmHold.Ground) continue;
				Vector2 hand = ArmMuzzle (e, a, a.hold == ArmHold.Ground ? up : ahead, 1);
				if (SolidAt (hand)) continue; bz.from = hand; bz.pos = hand;
				settle = hand; moved = true; }
			bool shown = false; Vector2 first = Vector2.zero;
			for (int i = Mathf.Min(ev0, events.Count); i < events.Count; i++) { var s = events[i];
				if (s.type == Ev.Maul) { any = true; if (s.dir.sqrMagnitude > .01f) ahead = s.dir.normalized; continue; }
				if (s.type != Ev.EnemyShot && s.type != Ev.Throw) continue;
				if ((s.pos - torso).sqrMagnitude > 1.05f) continue; Vector2 dd = s.dir.sqrMagnitude > .01f ? s.dir.normalized : aim;
				if (!any) { any = true; ahead = dd; } if (!hip) continue;
				Vector2 cross;
				// When a bullet or bomb was moved, events with a value under 8 reuse its last
				// position.
				if (moved && s.value < 8f) cross = settle;
				else if (a.hold == ArmHold.Aim || a.hold == ArmHold.Hip || a.hold == ArmHold.Twin || a.hold == ArmHold.Thrust) cross = ArmMuzzle (e, a, a.follow ? dd : aim, 1);
				else if (a.hold == ArmHold.Up) { cross = ArmMuzzle (e, a, Vector2.up, 1); s.dir = Vector2.up; }
				else { if (a.hold != ArmHold.Throw && a.hold != ArmHold.Ground) continue;
					cross = ArmMuzzle (e, a, a.hold == ArmHold.Ground ? up : dd, 1); }
				Vector2 leg = cross - torso; float have = leg.magnitude;
				// Events get .3 more reach than bullets.
				if (have > reach + .3f) cross = torso + leg / have * (reach + .3f);
				// Later shot events within about .14 of the first shown one are removed.
				// Decrementing i keeps the loop on the next entry.
				if (s.type == Ev.EnemyShot && shown && (cross - first).sqrMagnitude < .02f) { events.RemoveAt (i); i--; continue; }
				if (s.type == Ev.EnemyShot) { shown = true; first = cross; } s.pos = cross; events[i] = s; }
			// A telegraph that ends this step also counts as arm motion.
			if (tele0 && !e.telegraph) { any = true; }
			if (any) { e.armT = 0; e.armDir = ahead; e.armN++; }
		}
		// Boss phase kits: speed 1f / 1.12f / 1.25f, each phase adding moves.
		static BossPhase[] Kit (string spell, string spell2, string spell3, params int[] moves) => new BossPhase[] {
			new BossPhase (spell, 1f, new int[] { moves[0], moves[1] }),
			new BossPhase (spell2, 1.12f, new int[] { moves[0], moves[1], moves[2], moves[3] }),
			new BossPhase (spell3, 1.25f, moves), };
		// Spawn-cap guard: how many other living foes stand in room e.room.
		int CountNear (Enemy e) { int n = 0; foreach (var o in enemies) if (!o.dead && o != e && o.room == e.room) n++; return n; }
		// Call in at most n (honoring the cap of five others in the room), each placed by w(index).
		void CallIn (Enemy e, string id, int n, System.Func<int, Vector2> w) {
			// With five or more others in the room, n drops to zero or below and nothing spawns.
			n = Mathf.Min (n, 5 - CountNear (e));
			// A blocked spot falls back to a random floor point in the boss's room.
			for (int i = 0; i < n; i++) { Vector2 at = w (i); if (CircleBlocked (at, .45f, true, false)) at = RandomFloorIn (map.rooms[e.room], 1.5f);
				SpawnEnemy (Content.Enemy (id), at, e.room, 0.8f); }
		}
		Vector2 Inward (Vector2 from, Vector2 step) {
			// Steps from outward by step until clear or 14 steps are used, and returns the last
			// point either way.
			for (int n = 0; n < 14 && CircleBlocked (from, .3f, false, false); from += step, n++) {}
			return from;
		}
	}
}
