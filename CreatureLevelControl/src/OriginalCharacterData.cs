/*
 * A component that carries per-creature fields and, once per second of fixed time, runs two
 * effects. Regenerating creatures and Mending bosses heal by an amount derived from their scaled
 * health, while Summoner bosses spawn minions each time their health falls past another fixed
 * fraction of its maximum. A Harmony prefix on Character.RPC_Damage records whether the latest
 * attacker was a player.
 */
using HarmonyLib;

namespace CreatureLevelControl;

public class OriginalCharacterData: MonoBehaviour
{
	/// <summary>
	/// Seconds of fixed time collected; reduced by 1 after each pass so any surplus carries over.
	/// </summary>
	private float fixedUpdateCount;
	public bool immutableExtra;
	public bool lastHitFromPlayer;
	public float runSpeed;
	public float runTurnSpeed;
	public float flySpeed;
	public float flyTurnSpeed;
	public float swimSpeed;
	public float swimTurnSpeed;
	public float viewRange;
	public float viewAngle;
	public float hearRange;
	public float minAttackInterval;
	public float circleTargetDistance;
	public float circleTargetDuration;
	public float circleTargetInterval;

	/// <summary>
	/// Health at the last observed drop, used to detect when health crosses a summon step.
	/// </summary>
	private float lowestHealth;

	public void Awake()
	{
		lowestHealth = GetComponent<Character>().GetHealth();
	}
	
	private void FixedUpdate()
	{
		Character character = GetComponent<Character>();
		if (character == null)
		{
			return;
		}

		fixedUpdateCount += Time.fixedDeltaTime;
		if (fixedUpdateCount < 1f)
		{
			return;
		}

		// BaseAI keeps its ZNetView in a non-public field, read here by reflection.
		bool isOwner = ((ZNetView)AccessTools.DeclaredField(typeof(BaseAI), "m_nview").GetValue(GetComponent<BaseAI>())).IsOwner();
		if ((character.IsBoss() ? API.GetAffixBoss(character) == BossAffix.Mending : API.GetExtraEffectCreature(character) == CreatureExtraEffect.Regenerating) && isOwner)
		{
			int playerCount = Math.Max(1, Player.GetPlayersInRangeXZ(character.transform.localPosition, CreatureLevelControl.getMultiplayerRangeValue()));
			// Scales base health by nearby players and level: base 1000 with one player gives 1000
			// at level 1 and 1500 at level 3.
			float maxHealth = character.m_health * playerCount * (1 + (character.GetLevel() - 1) * 0.25f);
			// At 1000 max health the log term is log10(max(10, 0)) = 1, so the rate is 1000 * 7 /
			// 2000 = 3.5; a regenerating non-boss heals 1.5 times that, 5.25 per pass.
			float regenerationRate = maxHealth * (float)(7 * Math.Log10(Math.Max(10f, maxHealth - 1000f)) / (maxHealth + 1000));
			character.Heal(regenerationRate * (character.IsBoss() ? CreatureLevelControl.bossAffixPowerMending.Value : 1.5f), showText: false);
		}
		else if (character.IsBoss() && API.GetAffixBoss(character) == BossAffix.Summoner)
		{
			float amountLostForSummon = character.GetMaxHealth() / CreatureLevelControl.bossAffixPowerSummoner.Value;
			if (character.GetHealth() < lowestHealth)
			{
				// A step is crossed when the remainder of health over the step size grows: with
				// 1000 max health and a power of 5 the step is 200, and falling from 850 to 780
				// takes the remainder from 50 to 180, so one summon happens.
				if (isOwner && lowestHealth % amountLostForSummon < character.GetHealth() % amountLostForSummon)
				{
					string creatureName = "";
					string announcementText = "";
					int minionCount = 1;
					if (character.name.StartsWith("Eikthyr"))
					{
						announcementText = "Eikthyr the Summoner summons a Greydwarf Brute to his aid";
						creatureName = "Greydwarf_Elite";
					}

					if (character.name.StartsWith("gd_king"))
					{
						announcementText = "The Elder the Summoner summons a Troll to his aid";
						creatureName = "Troll";
					}

					if (character.name.StartsWith("Bonemass"))
					{
						minionCount = 2;
						announcementText = "Bonemass the Summoner summons " + minionCount + " Draugr Elites to his aid";
						creatureName = "Draugr_Elite";
					}

					if (character.name.StartsWith("Dragon"))
					{
						minionCount = 5;
						announcementText = "Moder the Summoner summons " + minionCount + " Drakes to her aid";
						creatureName = "Hatchling";
					}

					if (character.name.StartsWith("GoblinKing"))
					{
						announcementText = "Yagluth the Summoner summons a Fuling Berserker to his aid";
						creatureName = "GoblinBrute";
					}

					// Bosses not matched above leave creatureName empty, so nothing is announced
					// or summoned.
					if (creatureName != "")
					{
						foreach (Player player in Player.GetAllPlayers())
						{
							player.Message(MessageHud.MessageType.Center, announcementText);
						}

						GameObject prefab = ZNetScene.instance.GetPrefab(creatureName);
						for (int i = 0; i < minionCount; ++i)
						{
							Quaternion randomRotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);
							// Minions appear within 5 units of the boss, are pushed level or
							// upward, and take the boss's level.
							Vector3 randomPosition = UnityEngine.Random.insideUnitSphere * 5;
							GameObject minion = GameObject.Instantiate(prefab, character.transform.localPosition + randomPosition, randomRotation);
							Vector3 forceDir = UnityEngine.Random.insideUnitSphere;
							if (forceDir.y < 0)
							{
								forceDir.y = -forceDir.y;
							}

							minion.GetComponent<Rigidbody>().AddForce(forceDir * 5, ForceMode.VelocityChange);
							minion.GetComponent<Character>().SetLevel(character.GetLevel());
						}
					}
				}

				// Updated on every health drop, also on peers that do not own the boss.
				lowestHealth = character.GetHealth();
			}
		}

		--fixedUpdateCount;
	}
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
class SaveLastHitter
{
	/// <summary>
	/// Keeps the previous value when the hit has no attacker.
	/// </summary>
	static void Prefix(Character __instance, HitData hit)
	{
		OriginalCharacterData? data = __instance.GetComponent<OriginalCharacterData>();
		if (data != null && hit.GetAttacker() != null)
		{
			data.lastHitFromPlayer = hit.GetAttacker().IsPlayer();
		}
	}
}
