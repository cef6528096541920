// The phone in the flat: the phone screen with its app grid (alarm, messenger, delivery shop, the
// dark shop, casino), the apps' pages, the incoming-call prompt and the HUD's phone icon; the
// messenger with its contacts, the shops with their orders and the door where deliveries wait,
// the delivery box and its unboxing game, and the calls.
using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// Builds the phone's managers, the front-door pickup point and the whole phone UI, then wires
    /// them into components that must already exist. `game` must carry GameManager, UIManager,
    /// DailyPlansManager, FatigueManager and DebugKeys. `player` must carry PlayerInteractActive,
    /// PlayerVisual and PlayerData. `hud` must have a direct child InGameUI with a CanvasGroup, and
    /// `data.Items` must hold a Sandwich entry.
    /// </summary>
    private static void BuildPhone(FlatData data, GameObject game, Transform hud, Transform player)
    {
        var manager = game.GetComponent<GameManager>();
        var ui = game.GetComponent<UIManager>();
        // The player's interaction component, handed both to the phone body and to the call
        // manager.
        var hands = player.GetComponent<PlayerInteractActive>();

        // ---- managers ----
        var messenger = game.AddComponent<MessengerManager>().Set("contacts", data.Contacts);
        // The door sits at the world root with identity rotation and unit scale, so its children's
        // local offsets are plain world offsets.
        var door = Kit.Go("FrontDoor", null, new Vector3(5.5f, 0, -3));
        // Ends up at world (4.9, 0.3, -3): the door's (5.5, 0, -3) plus (-0.6, 0.3, 0).
        var waiting = Kit.Go("WaitingBox", door.transform, new Vector3(-0.6f, 0.3f, 0));
        // Ends up at world (4.9, 0.5, -3), 0.2 above the waiting box, so the box visual and the
        // pickup point share a spot.
        var takePoint = Kit.Go("TakeOrder", door.transform, new Vector3(-0.6f, 0.5f, 0));
        // The Interactable tag must be defined in the project's tag list, or Unity throws when it
        // is assigned; the delivery box below uses the same tag.
        takePoint.tag = "Interactable";
        // A 0.6 cube centred on the take point, so the player can aim at it.
        takePoint.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 0.6f);
        var take = takePoint.AddComponent<InteractPoint>().Set("reqInteractType", InteractionType.Default).Set("needInteractPoints", 1f)
            .Set("mainObject", takePoint).Set("baseScore", 5f);
        // Deliveries use the DeliveryBox component of the prefab built from `data`, and arrive at
        // the take point; the same InteractPoint is passed as the point to take the order from.
        var orders = game.AddComponent<OrderManager>().Set("deliveryBoxPrefab", data.DeliveryBox.GetComponent<DeliveryBox>()).Set("deliveryPoint", takePoint.transform)
            .Set("takeOrderPoint", take).Set("waitingBoxVisual", waiting);
        // Both shops sit on the same game object and share one OrderManager, so all their orders
        // arrive at the same door. Each shop is kept in a variable because a type lookup would
        // return only the first of the two.
        var shop = game.AddComponent<DeliveryShopManager>().Set("catalog", data.Catalog).Set("orderManager", orders);
        // Opening 22 and closing 4 give a span that wraps past midnight; the ordinary shop sets no
        // hours here.
        var darkShop = game.AddComponent<DeliveryShopManager>().Set("catalog", data.DarkCatalog).Set("orderManager", orders)
            .Set("openingHour", 22).Set("closingHour", 4);
        // The mini-game world objects go under this root at the origin, and their UI goes under
        // the HUD.
        var miniGames = Kit.Go("MiniGames");
        var miniGameUI = Kit.Rect("MiniGameUI", hud);
        miniGames.AddComponent<MiniGameManager>().Set("miniGameWorldContainer", miniGames.transform).Set("miniGameUIContainer", miniGameUI)
            .Set("playerVisual", player.GetComponent<PlayerVisual>()).Set("uIManager", ui);
        // A 6 by 4 return zone centred on the world origin.
        ItemReturnZone(new Vector3(0, 0, 0));

        // ---- the phone ----
        var phoneRect = Kit.Rect("Smartphone", hud);
        var phone = phoneRect.gameObject;
        var screen = Kit.Rect("Screen", phoneRect);
        var time = Kit.Text(screen, "Time");
        var apps = Kit.Rect("Apps", screen);
        var row0 = Kit.Rect("Row0", apps);
        var row1 = Kit.Rect("Row1", apps);
        var main = phone.AddComponent<SmartPhone_Main>();
        // Makes an app icon in a row: an Image with an unlocalized label. It returns the app
        // component, so the caller can chain its own settings.
        T App<T>(RectTransform row, string name, string label) where T : MonoBehaviour
        {
            var icon = Kit.Rect(name, row);
            icon.gameObject.AddComponent<Image>();
            Kit.Text(icon, "Label", text: label);
            return icon.gameObject.AddComponent<T>();
        }
        var alarmApp = App<AlarmApp>(row0, "AlarmApp", "Alarm").Set("smartphone", main);
        var messengerApp = App<MessengerApp>(row0, "MessengerApp", "Messenger");
        var shopApp = App<DeliveryShopApp>(row0, "ShopApp", "Delivery").Set("smartphone", main);
        // Same component type as the delivery app, but it is flagged to need a friend unlock and
        // is later given the dark shop's page.
        var darkApp = App<DeliveryShopApp>(row1, "DarkCatApp", "DarkCat").Set("smartphone", main).Set("requiresFriendUnlock", true);
        var casinoApp = App<CasinoApp>(row1, "CasinoApp", "Casino").Set("smartphone", main);
        // A full-HUD black overlay that starts fully transparent (alpha 0); the phone gets it as
        // its fade image.
        var fade = Kit.Stretch(Kit.Rect("PhoneFade", hud)).gameObject.AddComponent<Image>();
        fade.color = new Color(0, 0, 0, 0);
        main.Set("appGroup", apps.gameObject).Set("outlineApp", Kit.Rect("Outline", screen).gameObject).Set("phoneBody", phoneRect)
            .Set("_playerInteract", hands).Set("_uiManager", ui).Set("fadeUIImage", fade).Set("timeText", time);

        // Each app page is built as a child of the phone body and left inactive, and the app holds
        // a reference to it.
        alarmApp.Set("alarm", BuildAlarm(phoneRect, main));
        // This app takes the messenger page's GameObject, where the other apps take the page
        // component itself.
        messengerApp.Set("messengerPrefab", BuildMessenger(phoneRect, main, messenger).gameObject);
        shopApp.Set("shop", BuildShop("Shop", phoneRect, main, shop, data.Catalog));
        darkApp.Set("shop", BuildShop("DarkShop", phoneRect, main, darkShop, data.DarkCatalog));
        // Kept in a variable because the fatigue manager needs the same casino page at the end.
        var casino = BuildCasino(phoneRect, main);
        casinoApp.Set("casino", casino);
        // The phone is hidden only after all its pages exist, so they are created under an active
        // parent and hidden one by one.
        phone.SetActive(false);
        ui.Set("_smarthphone", phone).Set("phoneWheelContainer", Kit.Rect("WheelContainer", phoneRect))
            .Set("phoneTimePopupSpawnPoint", Kit.Rect("TimePopups", phoneRect)).Set("phoneClockShakeTarget", time.transform);

        // ---- calls and the HUD's phone icon ----
        var notifications = Kit.Rect("PhoneIcon", hud).gameObject.AddComponent<PhoneNotificationUI>();
        var badge = Kit.Rect("UnreadBadge", notifications.transform);
        // Both status icons are plain texts under the HUD phone icon, and they stay unlocalized.
        var callIcon = Kit.Text(notifications.transform, "CallIcon", text: "Incoming call").gameObject;
        var alarmIcon = Kit.Text(notifications.transform, "AlarmIcon", text: "The alarm rings").gameObject;
        // hud.Find looks only at the HUD's direct children, so InGameUI must be one of them. If it
        // is missing, GetComponent runs on null and throws.
        notifications.Set("manager", messenger).Set("phoneIcon", notifications.gameObject.AddComponent<Image>()).Set("unreadBadge", badge.gameObject)
            .Set("unreadText", Kit.Text(badge, "Unread")).Set("callIcon", callIcon).Set("alarmIcon", alarmIcon)
            .Set("gameHud", hud.Find("InGameUI").GetComponent<CanvasGroup>());
        // Created bare first, because the call UI below needs a reference to it. The manager gets
        // the finished UI afterwards, which completes the two-way link.
        var calls = game.AddComponent<PhoneCallManager>();
        var callPage = Kit.Rect("Call", phoneRect);
        var answer = Kit.Text(callPage, "Answer", text: "Answer").transform;
        var deny = Kit.Text(callPage, "Decline", text: "Decline").transform;
        var callUI = callPage.gameObject.AddComponent<PhoneCallUI>().Set("manager", calls).Set("smartphone", main)
            .Set("answer", answer).Set("deny", deny).Set("answerTip", Kit.Text(callPage, "AnswerTip")).Set("denyTip", Kit.Text(callPage, "DenyTip"));
        // The call page stays hidden until a call comes in; its answer and decline texts are
        // passed to PhoneCallUI as transforms.
        callPage.gameObject.SetActive(false);
        calls.Set("messenger", messenger).Set("smartphone", main).Set("player", hands).Set("playerData", player.GetComponent<PlayerData>())
            .Set("ui", ui).Set("notifications", notifications).Set("callUI", callUI);

        manager.Set("phoneNotifications", notifications);
        // Daily plans get the ordinary shop, not the dark one.
        game.GetComponent<DailyPlansManager>().Set("deliveryShop", shop);
        game.GetComponent<FatigueManager>().Set("casino", casino);
        // An indexed lookup, so a catalog with no Sandwich entry stops the build here.
        game.GetComponent<DebugKeys>().Set("itemForShop", data.Items["Sandwich"]);
    }

    /// <summary>
    /// The zone has zero height (6 by 0 by 4); its extent comes from the x and z values only.
    /// </summary>
    private static void ItemReturnZone(Vector3 position) =>
        Kit.Go("ItemReturnZone", null, position).AddComponent<ItemReturnZone>().Set("size", new Vector3(6f, 0f, 4f));

    private static AlarmUI BuildAlarm(RectTransform phone, SmartPhone_Main main)
    {
        var page = Kit.Rect("AlarmPage", phone);
        Kit.Text(page, "Title", text: "Alarm");
        // Two separate objects for the on and off states, both handed to AlarmUI, which switches
        // between them.
        var on = Kit.Text(page, "AlarmOn", text: "Alarm: on").gameObject;
        var off = Kit.Text(page, "AlarmOff", text: "Alarm: off").gameObject;
        var alarm = page.gameObject.AddComponent<AlarmUI>().Set("smartphone", main).Set("hourText", Kit.Text(page, "Hour"))
            .Set("alarmOn", on).Set("alarmOff", off).Set("useTip", Kit.Text(page, "UseTip")).Set("backTip", Kit.Text(page, "BackTip"));
        page.gameObject.SetActive(false);
        return alarm;
    }

    /// <summary>
    /// Builds the messenger page: a grid of contact letters, and a chat view with a message list, a
    /// reply bar and a send button. Bubble and letter prefabs are made through World.Asset.
    /// </summary>
    private static MessengerPrefab BuildMessenger(RectTransform phone, SmartPhone_Main main, MessengerManager manager)
    {
        var page = Kit.Rect("Messenger", phone);
        var grid = Kit.Rect("Letters", page);
        var chat = Kit.Rect("Chat", page);
        // Messages sit two levels down (Chat/Scroll/Messages), and the layout group stacks each
        // new bubble vertically.
        var group = Kit.Rect("Messages", Kit.Rect("Scroll", chat));
        group.gameObject.AddComponent<VerticalLayoutGroup>();
        var bar = Kit.Rect("TextBar", chat);
        var button = Kit.Rect("Send", chat);
        button.gameObject.AddComponent<Image>();
        Kit.Text(button, "Label", text: "Reply");
        // Each bubble asset gets a RectTransform before its Text child is created, so the child is
        // parented to a UI transform. The Message component keeps that text.
        GameObject Bubble(string name) => World.Asset(name, go =>
        {
            go.AddComponent<RectTransform>();
            go.AddComponent<Message>().Set("tmp", Kit.Text(go.transform, "Text"));
        });
        // Three bubble kinds come from the same builder and differ only by asset name; the secret
        // bubble prefab is left empty.
        chat.gameObject.AddComponent<ChatMain>().Set("chatterPrefab", Bubble("ContactMessage")).Set("playerPrefab", Bubble("PlayerMessage"))
            .Set("systemPrefab", Bubble("SystemMessage")).Set("secretPrefab", null).Set("chatGroup", group.gameObject)
            .Set("avatar", Kit.Rect("Avatar", chat).gameObject.AddComponent<Image>()).Set("fillBar", Kit.Rect("Fill", bar).gameObject.AddComponent<Image>())
            .Set("button", button.gameObject).Set("avatarBackground", Kit.Rect("AvatarBackground", chat).gameObject.AddComponent<Image>());
        // The chat starts hidden, so the page opens on the letter grid.
        chat.gameObject.SetActive(false);
        var letter = World.Asset("Letter", go =>
        {
            go.AddComponent<RectTransform>();
            var badge = Kit.Rect("Unread", go.transform);
            // Each letter shows an avatar and an unread badge that holds its count text.
            go.AddComponent<LetterMain>().Set("avatar", Kit.Rect("Avatar", go.transform).gameObject.AddComponent<Image>())
                .Set("unreadBadge", badge.gameObject).Set("unreadCount", Kit.Text(badge, "UnreadCount"));
        });
        var messenger = page.gameObject.AddComponent<MessengerPrefab>().Set("chatObj", chat.gameObject).Set("letterGrid", grid.gameObject)
            .Set("letterOutline", Kit.Rect("LetterOutline", page).gameObject).Set("manager", manager).Set("letterPrefab", letter)
            .Set("_smartphone", main);
        page.gameObject.SetActive(false);
        return messenger;
    }

    /// <summary>A shop's pages, laid out as the shop's own Collect UI References expects them.</summary>
    private static DeliveryShopUI BuildShop(string name, RectTransform phone, SmartPhone_Main main, DeliveryShopManager manager, DeliveryCatalog catalog)
    {
        // Builds one shop's five screens under a single page. The child names (Categories_Screen,
        // Items_List, Basket_List, ClosedByNight, Delivery, and the names inside them) follow the
        // layout that the shop's own UI lookup expects.
        var page = Kit.Rect(name, phone);
        RectTransform Screen(string screenName) => Kit.Rect(screenName, page);
        var categories = Screen("Categories_Screen");
        var products = Screen("Items_List");
        var basket = Screen("Basket_List");
        var closed = Screen("ClosedByNight");
        var delivery = Screen("Delivery");
        Kit.Text(closed, "Closed", text: "Closed. Opens at");
        // Adds a "Coins:" label and returns the value text next to it; one of these is made per
        // screen for balanceTexts.
        TMP_Text Money(RectTransform screen) { Kit.Text(screen, "Coin", text: "Coins:"); return Kit.Text(screen, "Money"); }
        var categoryViews = new List<DeliveryCategoryView>();
        var categoryList = Kit.Rect("Categories", categories);
        // Only the number of categories matters here: one empty view per catalog category, to be
        // filled in by the shop UI.
        foreach (var _ in catalog.categories)
        {
            var view = Kit.Rect("Category", categoryList);
            var selection = Kit.Rect("Outliner", view);
            Kit.Text(selection, "Selected", text: ">");
            categoryViews.Add(view.gameObject.AddComponent<DeliveryCategoryView>().Set("title", Kit.Text(view, "Title"))
                .Set("description", Kit.Text(view, "Descr")).Set("icon", Kit.Rect("Icon", view).gameObject.AddComponent<Image>())
                .Set("selection", selection.gameObject));
        }
        // Each call makes its own Items_Grid with `count` views, each with a selection outline, a
        // sale badge and a basket quantity badge.
        DeliveryProductView[] ProductViews(RectTransform screen, int count)
        {
            var grid = Kit.Rect("Items_Grid", screen);
            var views = new DeliveryProductView[count];
            for (int i = 0; i < count; i++)
            {
                var view = Kit.Rect("Item" + i, grid);
                var selection = Kit.Rect("Chousen_Outline", view);
                Kit.Text(selection, "Selected", text: ">");
                var sale = Kit.Rect("Sale", view);
                var quantity = Kit.Rect("BasketCount", view);
                views[i] = view.gameObject.AddComponent<DeliveryProductView>().Set("title", Kit.Text(view, "Title"))
                    .Set("cost", Kit.Text(view, "Cost")).Set("icon", Kit.Rect("Icon", view).gameObject.AddComponent<Image>())
                    .Set("selection", selection.gameObject).Set("saleBadge", sale.gameObject).Set("saleText", Kit.Text(sale, "SaleText"))
                    .Set("quantityBadge", quantity.gameObject).Set("quantityText", Kit.Text(quantity, "Quantity"));
            }
            return views;
        }
        // One slot and one Fill per catalog basket slot; zero slots gives empty arrays, and a
        // negative count throws when the arrays are allocated. It is called twice, so the
        // categories and products screens each get their own bar.
        DeliveryBasketBar BasketBar(RectTransform screen)
        {
            var bar = Kit.Rect("Basket_Zone", screen);
            var selection = Kit.Rect("Basket_Chousen", bar);
            Kit.Text(selection, "Selected", text: "> Basket");
            var slots = new GameObject[catalog.basketSlots];
            var fills = new GameObject[catalog.basketSlots];
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = Kit.Rect("Slot" + i, bar).gameObject;
                fills[i] = Kit.Rect("Fill", slots[i].transform).gameObject;
            }
            return bar.gameObject.AddComponent<DeliveryBasketBar>().Set("total", Kit.Text(bar, "BasketTotal")).Set("selection", selection.gameObject)
                .Set("slots", slots).Set("fills", fills);
        }
        var line = Kit.Rect("Line", basket);
        // The Line (1) child is the highlight shown when the Order line is selected.
        var orderSelection = Kit.Rect("Line (1)", line);
        Kit.Text(orderSelection, "Selected", text: "> Order");
        // The delivery title is found again by this exact name in the chain below, so the two
        // names must match.
        Kit.Text(delivery, "Text (TMP)");
        // Set's arguments are evaluated left to right, so the texts and bars are created in the
        // order the chain lists them. Both product lists get four views.
        var shopUI = page.gameObject.AddComponent<DeliveryShopUI>().Set("manager", manager).Set("smartphone", main)
            .Set("categoriesScreen", categories.gameObject).Set("productsScreen", products.gameObject).Set("basketScreen", basket.gameObject)
            .Set("closedScreen", closed.gameObject).Set("deliveryScreen", delivery.gameObject)
            .Set("openingTimeText", Kit.Text(closed, "OpeningTime")).Set("deliveryTitle", delivery.Find("Text (TMP)").GetComponent<TMP_Text>())
            .Set("deliveryTimeLabel", Kit.Text(delivery, "TimeLabel")).Set("remainingTimeText", Kit.Text(delivery, "Remaining"))
            .Set("balanceTexts", new[] { Money(categories), Money(products), Money(basket), Money(closed), Money(delivery) })
            .Set("categoryTitle", Kit.Text(products, "Category_Title")).Set("pageText", Kit.Text(products, "Page"))
            .Set("categoriesBasketBar", BasketBar(categories)).Set("productsBasketBar", BasketBar(products))
            .Set("orderTotal", Kit.Text(line, "Cost")).Set("deliveryTimeText", Kit.Text(line, "DeliverText")).Set("orderSelection", orderSelection.gameObject)
            .Set("orderButton", line.gameObject.AddComponent<Image>()).Set("audioSource", null)
            .Set("categoryViews", categoryViews.ToArray()).Set("productViews", ProductViews(products, 4)).Set("basketViews", ProductViews(basket, 4));
        page.gameObject.SetActive(false);
        return shopUI;
    }

    private static CasinoUI BuildCasino(RectTransform phone, SmartPhone_Main main)
    {
        var page = Kit.Rect("Casino", phone);
        // Nine cell images, and six sprites named Symbol0 to Symbol5 for the cells to show.
        var cells = new Image[9];
        for (int i = 0; i < cells.Length; i++) cells[i] = Kit.Rect("Cell" + i, page).gameObject.AddComponent<Image>();
        var symbols = new Sprite[6];
        for (int i = 0; i < symbols.Length; i++) symbols[i] = new Sprite { name = "Symbol" + i };
        Kit.Text(page, "Title", text: "Casino");
        var casino = page.gameObject.AddComponent<CasinoUI>().Set("smartphone", main).Set("balanceText", Kit.Text(page, "Balance"))
            .Set("betText", Kit.Text(page, "Bet")).Set("winText", Kit.Text(page, "Win")).Set("cells", cells).Set("symbols", symbols)
            .Set("spinTip", Kit.Text(page, "SpinTip")).Set("backTip", Kit.Text(page, "BackTip")).Set("winVFXPrefab", null);
        // The page stays hidden until the casino app opens it.
        page.gameObject.SetActive(false);
        return casino;
    }

    /// <summary>The delivery box: carried in the big socket; Use with it in the hands starts the
    /// unboxing game (strike the four corners, golden corners hit harder, stars by time).</summary>
    internal static GameObject DeliveryBoxPrefab(GameObject cardboard) => World.Asset("DeliveryBox", go =>
    {
        go.tag = "Interactable";
        go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.4f, 0.5f);
        // Kinematic, so the box is not moved by physics while it is carried or waiting.
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<MeshRenderer>();
        // Carried in the big socket and usable alone. Each call to this builder also makes a fresh
        // unboxing game prefab, with the given cardboard as its trash.
        go.AddComponent<DeliveryBox>().Set("reqInteractType", InteractionType.Default).Set("needInteractPoints", 1f).Set("baseScore", 5f)
            .Set("HasSoloUse", true).Set("AnimationTrigger", "trBox").Set("HoldType", HoldType.Big).Set("HoldSoc", HoldSocket.Big)
            .Set("usingInteractType", InteractionType.Default).Set("miniGamePrefab", BoxGamePrefab(cardboard));
    });

    private static GameObject BoxGamePrefab(GameObject cardboard) => World.Asset("BoxMiniGame", go =>
    {
        var corners = Kit.Go("DummyPositions", go.transform);
        var box = Kit.Go("BoxMesh", go.transform, new Vector3(0, 0.5f, 0));
        // The four corners lie at (±0.6, 0, ±0.6): i=0 gives (-0.6,0,-0.6), i=1 (0.6,0,-0.6), i=2
        // (-0.6,0,0.6), i=3 (0.6,0,0.6).
        for (int i = 0; i < 4; i++)
        {
            var side = new Vector3(i % 2 == 0 ? -0.6f : 0.6f, 0, i < 2 ? -0.6f : 0.6f);
            // Each BoxPoint is offset by -side*0.5 from its corner, so corner 0's point ends at
            // (-0.3, 0, -0.3), halfway back toward the centre.
            Kit.Go("BoxPoint", Kit.Go("Corner" + i, corners.transform, side).transform, -side * 0.5f);
            // The box mesh gets a matching Corner child for each corner, with three tape pieces
            // each.
            var corner = Kit.Go("Corner" + i, box.transform);
            for (int piece = 0; piece < 3; piece++) Kit.Go("Tape" + piece, corner.transform);
        }
        // Each of the four corners starts with 4 HP. The ground mask keeps just the one bit for
        // GroundLayer, and the countdown sprites are listed in the order 3, 2, 1.
        go.AddComponent<DeliveryBoxMiniGame>().Set("dummyPositionsPoints", corners.transform).Set("pointBaseHP", 4)
            .Set("dummyMesh", Kit.Go("Dummy", go.transform)).Set("dummyAnimator", Kit.Go("DummyRig", go.transform).AddComponent<Animator>())
            .Set("boxMesh", box.transform).Set("trashPrefab", cardboard).Set("groundLayer", (LayerMask)(1 << GroundLayer)).Set("uiPrefab", BoxGameUI())
            .Set("countImages", new List<Sprite> { new Sprite { name = "3" }, new Sprite { name = "2" }, new Sprite { name = "1" } })
            .Set("segmentFills", new List<Image>()).Set("goldenColor", new Color(1f, 0.8f, 0.2f));
    });

    /// <summary>
    /// Builds the UI prefab of the unboxing game: notice, timer, pointer, crit icon and effect,
    /// four HP segments, and a win screen with time, stars and a record line.
    /// </summary>
    private static GameObject BoxGameUI() => World.Asset("BoxMiniGameUI", go =>
    {
        go.AddComponent<RectTransform>();
        var notify = Kit.Rect("Minigame_Notify", go.transform);
        notify.gameObject.AddComponent<Image>();
        var timer = Kit.Rect("Minigame_Timer", go.transform);
        Kit.Text(timer, "Time");
        // The timer starts hidden.
        timer.gameObject.SetActive(false);
        var pointer = Kit.Rect("Pointer", go.transform);
        // Arrow is created first, so GetChild(0) below is the Arrow and the mark is placed on it.
        foreach (var part in new[] { "Arrow", "Left", "Right" }) Kit.Rect(part, pointer);
        Kit.Text(pointer.GetChild(0), "Mark", text: "^");
        Kit.Rect("CritIcon", go.transform).gameObject.AddComponent<Image>();
        // White with alpha 0, so the crit effect starts invisible.
        Kit.Rect("CritEffect", go.transform).gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
        var lines = Kit.Rect("Segments", Kit.Rect("HP_Lines", go.transform));
        // One segment per box corner, named Corner0 to Corner3 like the corners in the game
        // prefab.
        for (int i = 0; i < 4; i++) Kit.Rect("Corner" + i, lines).gameObject.AddComponent<Image>();
        var win = Kit.Rect("WinScreen", go.transform);
        Kit.Text(win, "Title", text: "Unboxed!");
        Kit.Text(Kit.Rect("Timer", win), "Time");
        var stars = Kit.Rect("WinStars", win);
        // Three stars start hidden.
        for (int i = 0; i < 3; i++) Kit.Text(stars, "Star" + i, text: "*").gameObject.SetActive(false);
        Kit.Text(win, "Record", text: "New record!");
        // The win screen is hidden until the box is opened.
        win.gameObject.SetActive(false);
    });
}
