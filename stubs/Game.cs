// Stand-in for the game's own assemblies: the types and members the mod uses, with plain rules of
// this stand-in's own (see README). Not the game. Il2CppScheduleOne.* under IL2CPP, ScheduleOne.* else.
using System.Runtime.CompilerServices;
using UnityEngine;

#if IL2CPP
namespace Il2CppScheduleOne
#else
namespace ScheduleOne
#endif
{
    using DevUtilities;
    using Economy;
    using GameTime;
    using ItemFramework;
    using Messaging;
    using NPCs;
    using NPCs.Relation;
    using Product;
    using Product.Packaging;
    using Quests;
    using UI.Handover;
    using PlayerScripts;

    public static class Registry
    {
        public static T? GetItem<T>(string id) where T : ItemDefinition =>
            Resources.FindObjectsOfTypeAll<ItemDefinition>().OfType<T>().FirstOrDefault(i => i.ID == id);
    }

    namespace DevUtilities
    {
        public class Singleton<T> : MonoBehaviour where T : UnityEngine.Object
        {
            public static T? Instance => FindObjectOfType<T>();
        }

        public class NetworkSingleton<T> : MonoBehaviour where T : UnityEngine.Object
        {
            public static T? Instance => FindObjectOfType<T>();
        }

        public class PlayerSingleton<T> : MonoBehaviour where T : UnityEngine.Object
        {
            public static T? Instance => FindObjectOfType<T>();
        }
    }

    namespace GameTime
    {
        public enum EDay { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

        public class TimeManager : NetworkSingleton<TimeManager>
        {
            /// <summary>Clock time as hhmm, e.g. 1730.</summary>
            public int CurrentTime = 1200;
            public EDay CurrentDay = EDay.Monday;

            public static int GetMinSumFrom24HourTime(int hhmm) => hhmm / 100 * 60 + hhmm % 100;
        }
    }

    namespace Persistence
    {
        public class SaveManager : Singleton<SaveManager>
        {
            public bool IsSaving;
        }
    }

    namespace NPCs
    {
        public class NPC : MonoBehaviour
        {
            public string ID = "";
            public string FirstName = "";
            public string LastName = "";
            public MSGConversation? MSGConversation;
            public NPCRelationData RelationData = new();

            public string FullName => $"{FirstName} {LastName}".Trim();
        }
    }

    namespace NPCs.Relation
    {
        public class NPCRelationData
        {
            /// <summary>0 to 5.</summary>
            public float RelationDelta;
            public bool Unlocked = true;

            public float NormalizedRelationDelta => RelationDelta / 5f;
        }
    }

    namespace Messaging
    {
        public class Message(string text, Message.ESenderType type, bool endOfGroup = false, int messageId = -1)
        {
            public enum ESenderType { Player, Other }

            public readonly string text = text;
            public readonly ESenderType sender = type;
            public readonly bool endOfGroup = endOfGroup;
            public readonly int messageId = messageId;
        }

        /// <summary>Keeps the messages and reply options of one contact, and prints each as it comes.</summary>
        public class MSGConversation(string contactName)
        {
            public string ContactName = contactName;
            public readonly List<Message> messageHistory = new();
            public readonly List<string> responses = new();

            public void SendMessage(Message message, bool notify = true, bool network = true)
            {
                messageHistory.Add(message);
                Console.WriteLine($"  [{ContactName}] {(message.sender == Message.ESenderType.Player ? "You" : ContactName)}: {message.text}");
            }

            public void ShowResponses(params string[] options)
            {
                responses.Clear();
                responses.AddRange(options);
                Console.WriteLine($"  [{ContactName}] (replies: {string.Join(" | ", options)})");
            }

            public void ClearResponses(bool network = false) => responses.Clear();
        }
    }

    namespace Core.Items.Framework
    {
        public enum EItemCategory { Product, Packaging }
    }

    namespace ItemFramework
    {
        public enum EQuality { Poor, Fair, Standard, Premium, Finest }

        public class ItemDefinition : ScriptableObject
        {
            public string ID = "";
            public string Name = "";
            public Core.Items.Framework.EItemCategory Category;
        }

        public class ItemInstance
#if IL2CPP
            : Il2CppSystem.Object
#endif
        {
            public ItemDefinition Definition = null!;
            public int Quantity;
            internal ItemSlot? Slot;

            public virtual ItemInstance GetCopy(int overrideQuantity = -1) =>
                new() { Definition = Definition, Quantity = overrideQuantity < 0 ? Quantity : overrideQuantity };

            public void RequestClearSlot() => Slot?.ClearStoredInstance();
        }

        public class ItemSlot
        {
            public ItemInstance? ItemInstance { get; private set; }
            public int Quantity => ItemInstance?.Quantity ?? 0;

            public void SetStoredItem(ItemInstance instance)
            {
                ItemInstance = instance;
                instance.Slot = this;
            }

            public void ClearStoredInstance()
            {
                if (ItemInstance != null) ItemInstance.Slot = null;
                ItemInstance = null;
            }

            public void ChangeQuantity(int change)
            {
                if (ItemInstance == null) return;
                ItemInstance.Quantity += change;
                if (ItemInstance.Quantity <= 0) ClearStoredInstance();
            }
        }
    }

    namespace Product
    {
        public class ProductDefinition : ItemDefinition
        {
            public float Price;
            public float MarketValue;
        }

        public class ProductItemInstance : ItemInstance
        {
            public PackagingDefinition? packaging;
            public EQuality Quality;

            public override ItemInstance GetCopy(int overrideQuantity = -1) => new ProductItemInstance
            {
                Definition = Definition, packaging = packaging, Quality = Quality,
                Quantity = overrideQuantity < 0 ? Quantity : overrideQuantity
            };
        }

        public class ProductManager : NetworkSingleton<ProductManager>
        {
            public readonly List<ProductDefinition> listedProducts = new();

            public static List<ProductDefinition> ListedProducts => Instance != null ? Instance.listedProducts : new();
        }

        public class ProductEntry
        {
            public ProductDefinition Definition = null!;
        }

        public class ProductList
        {
            public class Entry
            {
                public string ProductID = "";
                public int Quantity;
            }

            public List<Entry> entries = new();
        }
    }

    namespace Product.Packaging
    {
        public class PackagingDefinition : ItemDefinition
        {
            /// <summary>Units of product one package holds.</summary>
            public int Quantity = 1;
        }
    }

    namespace Quests
    {
        public class ContractInfo
        {
            public float Payment;
            public ProductList Products = new();
        }

        public class Contract
        {
            public GameObject Customer = null!;
            public ProductList ProductList = new();
            public float Payment;
            public EDealWindow DeliveryWindow;
        }
    }

    namespace PlayerScripts
    {
        public class Player : MonoBehaviour
        {
            public static Player? Local => FindObjectOfType<Player>();
        }

        public class PlayerInventory : PlayerSingleton<PlayerInventory>
        {
            public readonly List<ItemSlot> slots = new();
            public float CashBalance;

            public List<ItemSlot> GetAllInventorySlots() => slots;
        }
    }

    namespace Levelling
    {
        public class LevelManager : NetworkSingleton<LevelManager>
        {
            public int TotalXP;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void AddXP(int xp) => TotalXP += xp;
        }
    }

    namespace Economy
    {
        public enum ECustomerStandard { VeryLow, Low, Moderate, High, VeryHigh }

        public static class StandardsMethod
        {
            /// <summary>The quality of the same rank as the standard.</summary>
            public static EQuality GetCorrespondingQuality(this ECustomerStandard standard) => (EQuality)(int)standard;
        }

        public enum EDealWindow { Morning, Afternoon, Night, LateNight }

        public class DealWindowInfo(int startTime, int endTime)
        {
            public readonly int StartTime = startTime;
            public readonly int EndTime = endTime;

            public static DealWindowInfo GetWindowInfo(EDealWindow window) => window switch
            {
                EDealWindow.Morning => new(600, 1200),
                EDealWindow.Afternoon => new(1200, 1800),
                EDealWindow.Night => new(1800, 0),
                _ => new(0, 600)
            };
        }

        public class CustomerData : ScriptableObject
        {
            public float MinWeeklySpend;
            public float MaxWeeklySpend;
            public ECustomerStandard Standards;
            public readonly List<EDay> PreferredOrderDays = new();

            /// <summary>Weekly spend between min and max by the normalized relationship (0 to 1).</summary>
            public float GetAdjustedWeeklySpend(float normalizedRelationship) =>
                Mathf.Lerp(MinWeeklySpend, MaxWeeklySpend, normalizedRelationship);

            public void GetOrderDays(float dependence, float normalizedRelationship, List<EDay> days) =>
                days.AddRange(PreferredOrderDays);
        }

        public class Dealer : NPC
        {
        }

        public class Customer : MonoBehaviour
        {
            private static readonly string[] WindowReplies = ["Morning", "Afternoon", "Night", "Late Night"];

            public CustomerData? customerData;
            public float CurrentAddiction;
            public Dealer? AssignedDealer;
            public ContractInfo? OfferedContractInfo;
            public Contract? CurrentContract;
            /// <summary>How much this customer likes each product, by product ID (-1 to 1).</summary>
            public readonly Dictionary<string, float> ProductEnjoyment = new();

            public CustomerData? CustomerData => customerData;
            public NPC NPC => GetComponent<NPC>()!;
            private MSGConversation Conversation => NPC.MSGConversation!;

            public static List<Customer> UnlockedCustomers =>
                FindObjectsOfType<Customer>().Where(c => c.NPC != null && c.NPC.RelationData.Unlocked).ToList();

            public float GetProductEnjoyment(ProductDefinition product, EQuality quality = EQuality.Standard) =>
                ProductEnjoyment.TryGetValue(product.ID, out var enjoyment) ? enjoyment : 0f;

            public static float GetValueProposition(ProductDefinition product, float unitPrice) => product.MarketValue / unitPrice;

            public List<ProductDefinition> GetOrderableProducts(Dealer? dealer) => ProductManager.ListedProducts;

            /// <summary>The customer texts an order.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OfferContract(ContractInfo info)
            {
                OfferedContractInfo = info;
                var entry = info.Products.entries[0];
                var name = Registry.GetItem<ProductDefinition>(entry.ProductID)?.Name ?? entry.ProductID;
                Conversation.SendMessage(new Message($"Could I get {entry.Quantity}x {name} for ${info.Payment:F0}?", Message.ESenderType.Other));
                Conversation.ShowResponses("Accept", "Counter-offer");
            }

            /// <summary>The player accepts the order; the deal windows are offered as replies.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void AcceptContractClicked()
            {
                if (OfferedContractInfo == null) return;
                Conversation.ShowResponses(WindowReplies);
            }

            public void SendCounteroffer(ProductDefinition product, int quantity, float price)
            {
                Conversation.SendMessage(new Message($"How about {quantity}x {product.Name} for ${price:F0}?", Message.ESenderType.Player));
                if (!EvaluateCounteroffer(product, quantity, price))
                {
                    Conversation.SendMessage(new Message("No way.", Message.ESenderType.Other));
                    return;
                }
                OfferedContractInfo = new ContractInfo
                {
                    Payment = price,
                    Products = new ProductList { entries = [new ProductList.Entry { ProductID = product.ID, Quantity = quantity }] }
                };
                Conversation.SendMessage(new Message("Deal.", Message.ESenderType.Other));
                Conversation.ShowResponses(WindowReplies);
            }

            /// <summary>
            /// This stand-in's rule: the total must be within the customer's adjusted weekly spend and
            /// the unit price at most twice the market value.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool EvaluateCounteroffer(ProductDefinition product, int quantity, float price)
            {
                if (customerData == null || quantity <= 0) return false;
                return price <= customerData.GetAdjustedWeeklySpend(NPC.RelationData.NormalizedRelationDelta)
                       && price / quantity <= product.MarketValue * 2f;
            }

            public void PlayerAcceptedContract(EDealWindow window)
            {
                if (OfferedContractInfo == null) return;
                CurrentContract = new Contract
                {
                    Customer = gameObject, ProductList = OfferedContractInfo.Products,
                    Payment = OfferedContractInfo.Payment, DeliveryWindow = window
                };
                OfferedContractInfo = null;
                Conversation.ClearResponses();
                Conversation.SendMessage(new Message($"See you in the {window} window.", Message.ESenderType.Other));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void CompleteContractDialogueChosen()
            {
                if (CurrentContract == null) return;
                var screen = Singleton<HandoverScreenContractMode>.Instance;
                if (screen != null) screen.Open(CurrentContract);
            }

            /// <summary>Takes the items, pays the contract's payment and ends the contract.</summary>
            public void ProcessHandover(Contract contract, List<ItemInstance> items, bool handoverByPlayer, bool giveBonuses)
            {
                var units = items.Sum(i => i.Quantity * ((i as ProductItemInstance)?.packaging?.Quantity ?? 1));
                var inventory = PlayerSingleton<PlayerInventory>.Instance;
                if (inventory != null) inventory.CashBalance += contract.Payment;
                CurrentContract = null;
                Conversation.SendMessage(new Message($"Got {units} units, here's ${contract.Payment:F0}.", Message.ESenderType.Other));
            }
        }
    }

    namespace UI
    {
        public class AmountSelector : MonoBehaviour
        {
            public float SelectedAmount;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ChangeAmount(float change) => SelectedAmount = Mathf.Max(0f, SelectedAmount + change);
        }
    }

    namespace UI.Handover
    {
        public class HandoverScreenContractMode : Singleton<HandoverScreenContractMode>
        {
            public bool IsOpen;
            public Contract? CurrentContract;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Open(Contract contract)
            {
                IsOpen = true;
                CurrentContract = contract;
                var entry = contract.ProductList.entries[0];
                Console.WriteLine($"  [Handover] screen open for {contract.Customer.name}: {entry.Quantity}x {entry.ProductID}");
            }
        }
    }

    namespace UI.Phone
    {
        public class Phone : PlayerSingleton<Phone>
        {
            public bool IsOpen;
        }

        public class HomeScreen : PlayerSingleton<HomeScreen>
        {
            public bool isOpen = true;
        }
    }

    namespace UI.Phone.Messages
    {
        public class DealWindowSelector : MonoBehaviour
        {
            public const int WINDOW_CUTOFF_MINS = 120;
        }

        public class MessagesApp : PlayerSingleton<MessagesApp>
        {
            public bool isOpen;
            public MSGConversation? currentConversation;
            public CounterofferInterface CounterofferInterface = null!;
        }

        public class CounterofferInterface : MonoBehaviour
        {
            public bool IsOpen;
            public AmountSelector PriceSelector = null!;
            public ProductDefinition? selectedProduct;
            public int quantity;
            private Action<ProductDefinition, int, float>? _orderConfirmedCallback;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Open(ProductDefinition product, int quantity, float price, MSGConversation _conversation,
                Action<ProductDefinition, int, float> _orderConfirmedCallback)
            {
                selectedProduct = product;
                this.quantity = quantity;
                PriceSelector.SelectedAmount = price;
                this._orderConfirmedCallback = _orderConfirmedCallback;
                IsOpen = true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetProduct(ProductDefinition newProduct) => selectedProduct = newProduct;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ChangeQuantity(float change) => quantity = Math.Max(1, quantity + (int)change);

            /// <summary>The send button: confirms the counter-offer on screen and closes.</summary>
            public void Send()
            {
                IsOpen = false;
                _orderConfirmedCallback?.Invoke(selectedProduct!, quantity, PriceSelector.SelectedAmount);
            }
        }
    }

    namespace UI.Phone.ContactsApp
    {
        public class ContactsApp : PlayerSingleton<ContactsApp>
        {
            public bool isOpen;
        }

        public class ContactsDetailPanel : MonoBehaviour
        {
            public NPC? SelectedNPC;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Open(NPC npc) => SelectedNPC = npc;
        }
    }

    namespace UI.Phone.ProductManagerApp
    {
        public class ProductManagerApp : PlayerSingleton<ProductManagerApp>
        {
            public bool isOpen;
            public ProductEntry? SelectedEntry;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SelectProduct(ProductEntry entry)
            {
                SelectedEntry = entry;
                var detail = GetComponentInChildren<ProductAppDetailPanel>(true);
                if (detail != null) detail.ActiveProduct = entry.Definition;
            }
        }

        public class ProductAppDetailPanel : MonoBehaviour
        {
            public ProductDefinition? ActiveProduct;

            public void AdjustPrice(float change)
            {
                if (ActiveProduct != null) ActiveProduct.Price = Mathf.Max(1f, ActiveProduct.Price + change);
            }
        }
    }
}
