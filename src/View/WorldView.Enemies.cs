/*
 * Draws one simulated enemy each frame onto its pooled visual actor, turning simulation state into
 * sprite frames, a health bar, status icons, a held gun, aim or rope lines, tints, flashes and
 * particles. SyncEnemy exits early while the enemy is hidden or still spawning, and both branches
 * set wasSpawning so that the first normal frame afterwards plays the emergence dust and spawn
 * effect once. Visual-only timers such as walkT, recoil, hurtT, castT and ghostT live on the actor
 * and carry over between frames. EnemyRecoil sets recoil from outside, and SyncEnemy decays it and
 * uses it for gun kick and hurt frames. StatusIcons and the bar and skull placement read the
 * sprite bounds and offset left from the previous frame, because they run before this frame
 * reassigns the sprite.
 */
using UnityEngine;
using Rogue.Sim;
using UQ=UnityEngine.Random;
namespace Rogue.View{
public partial class WorldView : MonoBehaviour{
			void SyncEnemy(Enemy e,float time,float dt){
		var a=Get(e.id); var d=e.def;
		a.go.transform.position=e.pos;
		// Sprite ids starting with "an_" take the Beast animation path with a 12-frame walk cycle;
		// all others use Actor frames with an 8-frame cycle.
		bool art=d.sprite.StartsWith("an_");
		// Aim shorter than 0.1 units (squared length 0.01) falls back to a purely horizontal
		// facing.
		Vector2 face=e.aim.sqrMagnitude>0.01f?e.aim:new Vector2(e.facing,0);
		if(d.boss)face=BossFacing(e,face);
		if(e.hidden){ // stealth
			a.sr.enabled=false;a.shadow.enabled=false;a.extra.enabled=false;a.line.enabled=false;a.bar.enabled=false;a.barFill.enabled=false;
			a.tag.enabled=false;a.tag2.enabled=false;
			a.glow.enabled=true;a.glow.sprite=Art.Get("fx_ring");a.glow.sharedMaterial=Art.SpriteMat;
			// The ring pulses between 1.8 and 2.6 wide and is flattened to 60% height.
			float u=2.2f+0.4f*Mathf.Sin(time*9f);
			a.glow.transform.position=e.pos;a.glow.transform.rotation=Quaternion.identity;
			a.glow.transform.localScale=new Vector3(u,u*0.6f,1);
			a.glow.color=new Color(0.5f,0.4f,0.25f,0.7f);a.glow.sortingOrder=-30600;
			// This is roughly 20 dust puffs per second: at dt 0.016 the chance per frame is 0.32.
			if(Random.value<dt*20f)Dust(e.pos+Random.insideUnitCircle*0.6f,1,0.8f);
			a.wasSpawning=true;return;
		}
		if(e.spawnT>0f){ // pojawienie się z ziemi
			a.wasSpawning=true;a.fresh=true;a.glow.enabled=true;a.glow.sprite=Art.Get("fx_ring");a.glow.sharedMaterial=Art.SpriteMat;
			// bez post-processu tu nie ma łuny - pierścień musi być wyraźny sam
			float rr=(d.boss?3f:1.2f)*(0.6f+e.spawnT);a.glow.transform.position=e.pos;a.glow.transform.rotation=Quaternion.identity;a.glow.transform.localScale=new Vector3(rr,rr*0.55f,1);
			a.glow.color=new Color(0.9f,0.3f,0.2f,0.8f);a.glow.sortingOrder=-30600;
			a.extra.enabled=false;a.line.enabled=false;a.bar.enabled=false;a.barFill.enabled=false;
			// The sprite appears only below 0.28: at spawnT 0.14, kt is 0.5, so it sits 1.25 units
			// up at alpha 0.65, then settles opaque at ground level as spawnT nears zero.
			if(e.spawnT<0.28f){
				float kt=e.spawnT/0.28f;a.sr.enabled=true;a.sr.sprite=Art.Actor(d.sprite,face,-1);a.sr.flipX=art&&e.facing<0;
				a.sr.transform.localPosition=new Vector3(0,kt*kt*5f,0);
				a.sr.transform.localScale=new Vector3(d.scale,d.scale,1);
				a.sr.color=new Color(1,1,1,1-kt*0.7f);a.sr.sortingOrder=Order(e.pos.y);
				Shadow(a,e.pos,(d.boss?2.4f:1.1f)*(1-kt*0.6f),0);
			} else {a.sr.enabled=false;a.shadow.enabled=false;}
			SetFlash(a,0,Color.white);
			return;
		}
		// pasek życia — wszyscy poza Bossem
		if(!d.boss && e.hp>0f && a.sr.sprite!=null){
			float hp=Mathf.Clamp01(e.hp/e.maxHp);
			// The top of the sprite is the body offset plus the scaled bounds top; the bar floats
			// 0.14 above it.
			float bY=e.pos.y+a.sr.transform.localPosition.y+a.sr.sprite.bounds.max.y*Mathf.Abs(a.sr.transform.localScale.y)+0.14f;
			a.bar.enabled=true;a.bar.sprite=Art.White;a.bar.color=new Color(0.07f,0.04f,0.03f,0.92f); // czarna ramka pod tonem
			a.bar.transform.position=new Vector3(e.pos.x,bY,0);a.bar.transform.localScale=new Vector3(0.8425f,0.1625f,1);
			a.bar.sortingOrder=18400;
			a.barFill.enabled=hp>0f;a.barFill.sprite=Art.White;
			// Above half health the fill is flat green; at or below half it blends red to yellow,
			// e.g. hp 0.25 gives the midpoint.
			a.barFill.color=hp>0.5f?new Color(0.5f,0.82f,0.3f):Color.Lerp(new Color(0.88f,0.2f,0.15f),new Color(0.95f,0.75f,0.2f),hp*2f);
			// The fill is centred at -0.39+0.39*hp with width 0.78*hp, so its left edge stays at
			// -0.39 and it shrinks rightward; hp 0.5 gives centre -0.195 and width 0.39.
			a.barFill.transform.position=new Vector3(e.pos.x-0.39f+0.78f*hp*0.5f,bY,0);
			a.barFill.transform.localScale=new Vector3(0.78f*hp,0.1f,1);a.barFill.sortingOrder=18401;
		} else { a.bar.enabled=false;a.barFill.enabled=false; }
		// czaszka nad hunterem
		if(d.id.StartsWith("hunter") && e.hp>0f && a.sr.sprite!=null){
			float yT=e.pos.y+a.sr.transform.localPosition.y+a.sr.sprite.bounds.max.y*Mathf.Abs(a.sr.transform.localScale.y)+0.5f;
			a.tag.enabled=true;a.tag.sprite=Art.TryGet("ui_skull");a.tag.color=Color.white;a.tag.drawMode=SpriteDrawMode.Simple;
			a.tag.transform.position=new Vector3(e.pos.x,yT+Mathf.Sin(time*4+e.id)*0.05f,0f);a.tag.transform.localScale=Vector3.one;
			a.tag.sortingOrder=18402;
		} else a.tag.enabled=false;
		StatusIcons(a,e,time);
		if(a.wasSpawning){ // właśnie wynurzył się
			a.wasSpawning=false;a.glow.enabled=false;
			// The spawn effect is skipped while transT is positive or state equals 27.
			Dust(e.pos,d.boss?12:5,d.boss?2.2f:1.1f);if(e.transT<=0&&e.state!=27)Play(e.pos+Vector2.up*0.5f,"fx_spawn",6,0.4f,Order(e.pos.y,2),d.boss?2:1);
			if(d.boss){root.Shake(0.5f);Snd.Play("HitThud",1f,0.5f);}
		}
		if(e.alert>0f)a.sr.transform.localPosition+=new Vector3(Mathf.Sin(time*60)*0.03f,0);
		a.sr.enabled=true;
		bool moving=Moving(a,e.pos,dt,out float spd);
		bool glides=d.flying||d.id=="rattler";
		int walkN=art?12:8;
		// nogi biegnąc, skrzydła animuj ZAWSZE
		if(moving|glides)a.walkT+=dt*(!art?16:d.flying?(d.id=="bat"?40:22):Mathf.Clamp(11+3.6f*Mathf.Max(spd,d.speed*0.6f),14,36));
		// While idle, non-art sprites show frame 3 for 0.5 s out of every 2.4 s, with the phase
		// offset by id; otherwise -1.
		int frame=moving|glides?(int)a.walkT%walkN:(Time.time+e.id*0.37f)%2.4f<0.5f&&!art?3:-1; // prosty leniwy mrug
		if(!art){
			int idleN=Art.IdleCount(d.sprite.Substring(3));
			// Idle frames are numbered from 200 and cycle at 5 per second for bosses and 4 for
			// others, keyed by the sprite id without its first three characters.
			if(!moving && idleN>0)frame=200+((int)((time+e.id*0.37f)*(d.boss?5:4))%idleN);
			a.hurtT=e.flash>0?a.hurtT+dt:0f;a.castT=e.telegraph?a.castT+dt:0f;
			// Priority is hurt over recoil over telegraph: frame 100 for the first 0.09 s of a
			// flash, then 104; recoil above 0.7 gives 101, above 0.4 gives 103.
			if(e.flash>0f)frame=a.hurtT<0.09f?100:104;
			else if(a.recoil>0.7f)frame=101;else if(a.recoil>0.4f)frame=103;
			else if(e.telegraph&&idleN>0)frame=102;
		}
		if(art){
			// State 9, or state 2 on a flyer, uses attack frame 1 instead of 0.
			bool heavy=e.state==9||(d.flying&&e.state==2);
			string an=e.telegraph||heavy?"attack":(moving||glides?"run":"idle");
			int fr=an=="attack"?heavy?1:0:an=="run"?(int)a.walkT:(int)(time*2+e.id);
			a.sr.sprite=Art.Beast(d.sprite,face,an,fr,out bool fx);a.sr.flipX=fx;
		} else {
			a.sr.sprite=Art.Actor(d.sprite,face,frame);a.sr.flipX=false;
			// Boss rzuca czary ze swojej postaci
			if(d.boss&&BossCasting(e,a.castT,out float cst)){
				var cast=Art.CharCast(d.sprite.Substring(3),face,cst);
				if(cast!=null)a.sr.sprite=cast;}
		}
		if(e.telegraph)root.hud.Threat(e.pos,0.35f);
		// latające byty unoszą sprajt nad cień
		float hover=(d.flying?0.9f+Mathf.Sin(time*3+e.id)*0.1f:0f)+e.air;
		a.sr.transform.localPosition=new Vector3(0,hover,0);
		a.sr.transform.localScale=new Vector3(d.scale,d.scale,1);a.sr.transform.localRotation=Quaternion.identity;
		// wejście bossa
		if(d.boss&&e==w.boss&&w.introT>0f&&e.spawnT<=0){
			// u=2.15-introT, so introT 2.0 gives u 0.15, the fall phase; from 0.75 to 1.75 the
			// stomp phase plays.
			float u=2.6f-w.introT-0.45f;
			Vector2 aim=w.player.pos-e.pos; if(aim.sqrMagnitude<0.01f)aim=Vector2.down;
			float fall=1f-Mathf.Clamp01(u/0.75f); float fall2=fall*fall;
			Vector2 off=fall2<0f?aim:Vector2.zero;
			a.sr.transform.localPosition=new Vector3(off.x,off.y+hover,0);
			if(u<0.75f){ // spada
				int fi=(int)(u*3f);
				if(art){a.sr.sprite=Art.Beast(d.sprite,aim,"idle",fi,out bool lo);a.sr.flipX=lo;}
				else a.sr.sprite=Art.Actor(d.sprite,aim,0);
				// fi steps 0, 1, 2 during the fall, and introStep makes dust fire once per step.
				if(fi!=introStep){introStep=fi;Dust(e.pos,3,0.9f);}
			} else if(u<1.75f){
				float u2=u-0.75f; // uderzenie
				if(art){a.sr.sprite=Art.Beast(d.sprite,aim,"attack",u2<0.18f?0:1,out bool wa);a.sr.flipX=wa;}
				else a.sr.sprite=Art.CharCast(d.sprite.Substring(3),aim,u2)??Art.Actor(d.sprite,aim,102);
				// squash ramps from 0 to 1 over the first 0.16 s, giving a 10% bulge, then a small
				// 0.015 wobble.
				float squash=u2<0.16f?u2/0.16f:1f;
				float bulge=1+0.1f*squash+(u2>0.16f?0.015f*Mathf.Sin(u2*46f):0);
				a.sr.transform.localScale=new Vector3(d.scale*bulge,d.scale*bulge,1);
				// introStomp limits the shake, sounds and dust to one stomp per intro; fx_shock
				// plays only if fx_slam fails to play.
				if(!introStomp&&u2>=0.16f){introStomp=true;root.Shake(0.7f);Snd.Play("HitThud",1f,0.5f);Snd.Play("Whoosh",0.7f,0.6f);Dust(e.pos,14,2.4f);
					if(!Play(e.pos,"fx_slam",6,0.4f,-30600,3))Play(e.pos,"fx_shock",6,0.34f,-30600,3);}
			}
		} else if(d.boss&&e==w.boss&&w.introT<=0){introStomp=false;introStep=-1;}
		// przewracanie: przechylenie i osunięcie podczas poślizgu
		if(e.tripT>0f){
			// The first factor ramps to 1 as tripT falls from 2 to 1.86, and the second drops back
			// to 0 below 0.18; tripT 0.09 gives fall 0.5.
			float fall=Mathf.Clamp01((2f-e.tripT)/0.14f)*Mathf.Clamp01(e.tripT/0.18f); // 0→1 upadek (0.14s), 1→0 wyprost (0.18s)
			a.sr.transform.localRotation=Quaternion.Euler(0,0,(e.facing<0?84:-84)*fall);
			a.sr.transform.localPosition=new Vector3((e.facing<0?0.45f:-0.45f)*fall,0.22f*fall,0);
		}
		ItemPose(a,e,time,dt);
		Color tint=Art.C(d.tint);
		// Status tints multiply, so poison and stun together stack.
		if(e.poison>0)tint*=new Color(0.62f,1,0.5f);if(e.stun>0)tint*=new Color(0.7f,0.7f,0.85f);
		if(e.brand>0)tint*=new Color(1f,0.78f,0.62f);
		a.sr.color=tint;
		a.sr.sortingOrder=Order(e.pos.y);
		Shadow(a,e.pos,d.boss?2.4f:1.1f,hover);
		// kurz spod stóp co pół kroku
		if(moving && !d.flying){int sf=(int)a.walkT%walkN;
			// Dust fires when the step index first reaches 0 or half the cycle, only for bosses or
			// above speed 5; lastStep stops repeats within the same frame index.
			if(sf!=a.lastStep&&(sf==0||sf==walkN/2)&&(d.boss||spd>5f))Dust(e.pos,d.boss?2:1,d.boss?1f:0.5f);
			a.lastStep=sf;}
		// smuga biegu za szybkim
		if(spd>7f){a.ghostT-=dt;if(a.ghostT<=0){a.ghostT=0.05f;
			Ghost(a.sr,new Color(1,0.35f,0.25f,0.45f),0.2f);}}
		// zamroczony: gwiazdy nad głową
		if(e.stun>0f && UQ.value<dt*5f)
			Puff(e.pos+Vector2.up*(1.3f*d.scale)+UQ.insideUnitCircle*0.3f,"fx_glint",new Color(1,1,0.6f),0.4f,Vector2.zero,1,1,24000);
		// trucizna: zielone piksele
		if(e.poison>0f && UQ.value<dt*16f) Puff(e.pos+Vector2.up*Random.Range(0.3f,1.1f)*d.scale+Vector2.right*Random.Range(-0.3f,0.3f),UQ.value<0.5f?"px":"fx_glint",new Color(0.45f,1,0.3f),0.6f,Vector2.up*1.1f,0.9f,0.3f,24000);
		// palenie: ogień od środka
		if(e.burn>0f && UQ.value<dt*12f){var ff=Art.SeqOpt("st_flame",4);if(ff!=null){var fl=NewFx(e.pos+Vector2.up*Random.Range(0.1f,0.8f)*d.scale+Vector2.right*Random.Range(-0.28f,0.28f),ff[0],0.32f,Order(e.pos.y,4),false);
			fl.frames=ff;fl.vel=Vector2.up*1.3f;fl.s0=1f;fl.s1=0.6f;fl.c1=new Color(1,0.7f,0.4f,0.2f);}}
		if(e.burn>0f && UQ.value<dt*14f) Puff(e.pos+Vector2.up*Random.Range(0.2f,0.9f)*d.scale+Vector2.right*Random.Range(-0.25f,0.25f),"px",new Color(1,0.55f,0.15f),0.45f,Vector2.up*2f,0.7f,0.2f,24000);
		// miganie (przenoszenie/trafienie/telegraf/palenie)
		float fa=0;Color fc=Color.white;
		// Flash priority is transfer, then hit, then telegraph, then burn.
		if(e.transT>0){fa=0.45f+0.4f*Mathf.Sin(time*12);fc=new Color(1,0.86f,0.4f);}
		else if(e.flash>0){fa=1f;fc=Color.white;}
		else if(e.telegraph){fa=0.35f+0.35f*Mathf.Sin(time*40);fc=new Color(1,0.25f,0.15f);}
		else if(e.burn>0){fa=0.25f+0.2f*Mathf.Sin(time*25);fc=new Color(1,0.55f,0.1f);}
		SetFlash(a,fa,fc);
		// Recoil falls at 7 per second, so a kick of 1 fades in about 0.14 s, crossing the 0.7 and
		// 0.4 frame thresholds.
		a.recoil=Mathf.Max(0,a.recoil-dt*7f);
		bool armor=BossArms(a,e,face,time,dt);
		var al=e as Ally;
		// Allies show their gun unless melee; enemies show none when BossArms returns true, when
		// cowering, or for a boss whose sprite equals its skin.
		string gunSprite=al!=null?(al.gun!=null&&!al.melee?al.gun.Sprite:null):(armor||w.Cowering(e)?null:(d.boss&&d.sprite==d.skin?null:EnemyGun(d)));
		a.extra.enabled=gunSprite!=null;
		if(gunSprite!=null){
			float fs=face.x<0?-1:1;
			// Uses the fire pose while recoil is above 0.5 and the top pose when facing is mostly
			// vertical (|y|>0.82).
			a.extra.sprite=Art.Gun(gunSprite,a.recoil>0.5f?"fire":Mathf.Abs(face.y)>0.82f?"top":null);
			// Kick tilts the gun up to 18 degrees, mirrored by fs, and pulls it back by
			// 0.12*scale.
			float ang=Mathf.Atan2(face.y,face.x)*Mathf.Rad2Deg+a.recoil*18f*fs; // recoil: odskok w tył
			a.extra.transform.position=e.pos+Vector2.up*(0.42f*d.scale)+face*((0.22f-a.recoil*0.12f)*d.scale);
			a.extra.transform.rotation=Quaternion.Euler(0,0,ang);a.extra.transform.localScale=Vector3.one*d.scale;
			// The gun sorts behind the body when facing upward (y>0.45), otherwise in front.
			a.extra.flipY=face.x<0;a.extra.sortingOrder=a.sr.sortingOrder+(face.y>0.45f?-1:1);
		}
		// linia celowania przy telegrafie
		bool tele=e.telegraph&&(d.brain==Brain.Rifleman||d.brain==Brain.Gatling||(d.boss&&e.teleLine));a.line.enabled=tele;
		if(tele){Vector2 t=BossLineFrom(e,face);a.line.SetPosition(0,t);a.line.SetPosition(1,t+face*14f);
			float La=0.5f+0.4f*Mathf.Sin(time*30);a.line.startColor=new Color(1,0.15f,0.1f,La);a.line.endColor=new Color(1,0.15f,0.1f,0);a.line.widthMultiplier=d.boss?0.1f:0.06f;}
		// lina od gracza do celu
		else if(e.ropeT>0f || e.ropeHold>0f){
			var ps2=Rogue.Sim.World.Torso(w.player,1f);var es2=Rogue.Sim.World.Torso(e,d.scale);
			// While ropeT runs, the rope tip advances from the player toward the enemy: ropeT 0.25
			// of ropeDur 1 puts it 75% of the way; the 0.01 floor avoids dividing by zero.
			a.line.enabled=true;a.line.SetPosition(0,ps2);a.line.SetPosition(1,e.ropeT>0?Vector2.Lerp(ps2,es2,1-e.ropeT/Mathf.Max(0.01f,e.ropeDur)):es2);
			a.line.startColor=a.line.endColor=new Color(0.86f,0.66f,0.4f,1);a.line.widthMultiplier=0.07f;
		}
		// ściągnięcie: kabel od nas do celu
		else if(e.reelT>0f){a.line.enabled=true;a.line.SetPosition(0,Rogue.Sim.World.Torso(w.player,1f));a.line.SetPosition(1,Rogue.Sim.World.Torso(e,d.scale));
			a.line.startColor=a.line.endColor=new Color(0.9f,0.85f,0.7f,0.9f);a.line.widthMultiplier=0.04f;}
	}
		void EnemyRecoil(Vector2 at){ // odrzut najbliższego strzelca
		// Picks the enemy whose torso is nearest `at` within 2.5 units, comparing squared
		// distances.
		Enemy near=null;float bd=2.5f*2.5f;foreach(var e in w.enemies){float dd=(Rogue.Sim.World.Torso(e,e.def.scale)-at).sqrMagnitude;if(dd<bd){bd=dd;near=e;}}
		if(near!=null && actors.TryGetValue(near.id,out var a))a.recoil=1f;
	}
		void WhipLine(Actor a,Vector2 hand,Vector2 tip,float sag){ // rzemień z zapadnięciem
		a.line.enabled=true;a.line.sharedMaterial=Art.SpriteMat;
		a.line.positionCount=10;a.line.widthMultiplier=0.09f;a.line.startColor=new Color(0.34f,0.2f,0.12f);a.line.endColor=new Color(0.5f,0.34f,0.2f);
		// Ten points run from hand to tip, sagging most at the middle by sag, with a 0.04 ripple
		// on top.
		for(int i=0;i<10;i++){float t=i/9f;a.line.SetPosition(i,Vector2.Lerp(hand,tip,t)+Vector2.down*(Mathf.Sin(t*Mathf.PI)*sag)+Vector2.up*(Mathf.Sin(t*9)*0.04f));}
	}
		void StatusIcons(Actor a,Enemy e,float time){ // ikona palenia/trucizny nad głową
		// The icon shows only for living enemies with a sprite.
		bool bm=e.burn>0&&e.hp>0,pm=e.poison>0&&e.hp>0;a.tag2.enabled=(bm||pm)&&a.sr.sprite!=null;
		if(!a.tag2.enabled)return;
		// With both burn and poison, flame and drop alternate every 0.4 s; a missing sequence
		// hides the icon.
		bool flame=bm&&(!pm||(((int)(time*2.5f))&1)==0);var fr=Art.SeqOpt(flame?"st_flame":"st_drop",4);if(fr==null){a.tag2.enabled=false;return;}
		float hy=e.pos.y+a.sr.transform.localPosition.y+a.sr.sprite.bounds.max.y*Mathf.Abs(a.sr.transform.localScale.y)+0.22f;
		// przewrócony: ikona nisko zamiast wisieć nad pustym miejscem
		if(e.tripT>0f)hy=e.pos.y+1f;
		// &3 picks one of four frames, advancing at 11 per second for flames and 6 for drops,
		// offset by id.
		a.tag2.sprite=fr[(int)(time*(flame?11:6)+e.id)&3];a.tag2.color=Color.white;
		a.tag2.drawMode=SpriteDrawMode.Simple;a.tag2.transform.rotation=Quaternion.identity;
		a.tag2.transform.localScale=Vector3.one*(e.def.boss?2f:1.5f);
		// Hunters shift the icon 0.5 to the right, clear of the skull tag.
		a.tag2.transform.position=new Vector3(e.pos.x+(e.def.id.StartsWith("hunter")?0.5f:0),hy+Mathf.Sin(time*5+e.id)*0.04f,0f);
		a.tag2.sortingOrder=18403;
	}
}}
