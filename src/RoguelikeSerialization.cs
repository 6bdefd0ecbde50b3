using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RoguelikeMode.Roguelike
{
    public enum RoguelikeEventType
    {
        SelectUnit,
        SelectLevel,
        SelectFactionBonus,
        Shop,
        FreeCards,
        Battle,
        Win
    }

    [JsonConverter(typeof(RoguelikeEventConverter))]
    public abstract class RoguelikeEvent
    {
        public abstract RoguelikeEventType Type { get; }
    }

    /// <summary>
    /// A screen where cards are drawn and one is picked. Shared shape: the drawn ids
    /// are persisted so a save/load reproduces exactly the offer the player saw.
    /// </summary>
    public abstract class CardSelectEvent : RoguelikeEvent
    {
        public int CardCount = 3;

        /// <summary>The ids drawn for this offer.</summary>
        public System.Collections.Generic.List<string> OfferedIds;

        /// <summary>The id picked from the offer.</summary>
        public string ChosenId;

        public int RefreshCount;

        public bool TimeBonus;

        /// <summary>
        /// Whether this offer has anything left to reroll. Other event kinds extend this
        /// (e.g. a shop stops rerolling once every slot has sold out).
        /// </summary>
        [JsonIgnore]
        public virtual bool Refreshable { get { return true; } }
    }

    public class SelectUnitEvent : CardSelectEvent
    {
        public override RoguelikeEventType Type { get { return RoguelikeEventType.SelectUnit; } }
    }

    public class SelectLevelEvent : CardSelectEvent
    {
        public float DifficultyPercentile;
        public float DifficultyDeviation = 0.05f;
        public int BaseIncome = 50;

        public override RoguelikeEventType Type { get { return RoguelikeEventType.SelectLevel; } }
    }

    public class ShopEvent : CardSelectEvent
    {
        /// <summary>How many of the offered cards are items rather than units.</summary>
        public int ItemCount = Shop.DefaultItemCount;

        /// <summary>Slots already bought from this shop.</summary>
        public System.Collections.Generic.List<int> SoldSlots = new System.Collections.Generic.List<int>();

        public ShopEvent() { CardCount = Shop.DefaultCardCount; }

        [JsonIgnore]
        public override bool Refreshable { get { return SoldSlots == null || SoldSlots.Count < CardCount; } }

        public override RoguelikeEventType Type { get { return RoguelikeEventType.Shop; } }
    }

    /// <summary>Cards offered for free. No rerolls.</summary>
    public class FreeCardsEvent : CardSelectEvent
    {
        [JsonIgnore]
        public override bool Refreshable { get { return false; } }
        public override RoguelikeEventType Type { get { return RoguelikeEventType.FreeCards; } }

        /// <summary>Slots already revealed.</summary>
        public List<int> RevealedSlots = new List<int>();
    }

    public class SelectFactionBonusEvent : CardSelectEvent
    {
        public string FactionId;
        public int Milestone;
        public override RoguelikeEventType Type { get { return RoguelikeEventType.SelectFactionBonus; } }
    }

    public class BattleEvent : RoguelikeEvent
    {
        public override RoguelikeEventType Type { get { return RoguelikeEventType.Battle; } }
    }

    public class WinEvent : RoguelikeEvent
    {
        public override RoguelikeEventType Type { get { return RoguelikeEventType.Win; } }
    }

    /// <summary>Dispatches on the "Type" discriminator when reading polymorphic event lists.</summary>
    public class RoguelikeEventConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(RoguelikeEvent).IsAssignableFrom(objectType);
        }

        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;

            var obj = JObject.Load(reader);
            var typeToken = obj["Type"];
            if (typeToken == null) throw new JsonSerializationException("RoguelikeEvent without Type discriminator");

            var type = typeToken.ToObject<RoguelikeEventType>();
            var target = Create(type);
            serializer.Populate(obj.CreateReader(), target);
            return target;
        }

        private static RoguelikeEvent Create(RoguelikeEventType type)
        {
            switch (type)
            {
                case RoguelikeEventType.SelectUnit: return new SelectUnitEvent();
                case RoguelikeEventType.SelectLevel: return new SelectLevelEvent();
                case RoguelikeEventType.SelectFactionBonus: return new SelectFactionBonusEvent();
                case RoguelikeEventType.Shop: return new ShopEvent();
                case RoguelikeEventType.FreeCards: return new FreeCardsEvent();
                case RoguelikeEventType.Battle: return new BattleEvent();
                case RoguelikeEventType.Win: return new WinEvent();
                default: throw new JsonSerializationException("Unknown RoguelikeEventType: " + type);
            }
        }
    }
}
