/*
 * Runs the phone delivery shop as a small screen state machine over categories, products, basket,
 * closed and delivery screens. Input handlers subscribed in OnEnable move one shared selection
 * (category index, page, index in page, footer flag) or act on it, then call Refresh. Refresh
 * re-reads the manager, forces the Closed or Delivery screen when the shop is shut or an order is
 * pending, and toggles screen objects. It then redraws every view and rescales the focused one.
 * Animations go through DeliveryShopMotion objects cached per transform, and
 * CaptureSave/RestoreSave persist the screen and selection as JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using PrimeTween;

/// <summary>
/// Drives the phone storefront.
/// </summary>
public class DeliveryShopUI : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// JSON shape written by CaptureSave and checked by RestoreSave; screen and beforeBasket hold
    /// Screen values as ints, so reordering Screen changes what old saves mean.
    /// </summary>
    [Serializable]
    private sealed class ShopViewSave
    {
        public bool open;
        public bool footer;
        public int screen;
        public int beforeBasket;
        public int categoryIndex;
        public int page;
        public int index;
        public int productPage;
        public int productIndex;
        /// <summary>
        /// RestoreSave rejects any save whose version is not 1.
        /// </summary>
        public int version = 1;
    }
    /// <summary>
    /// RestoreSave range-checks saved screens against Delivery as the last value, so a value added
    /// after it would be rejected until that check changes.
    /// </summary>
    private enum Screen { Categories, Products, Basket, Closed, Delivery }

    /// <summary>
    /// Play picks one random clip from clips and a random pitch between pitchRange.x and
    /// pitchRange.y on each call.
    /// </summary>
    [Serializable]
    private class ShopSound
    {
        public AudioClip[] clips;
        [Range(0f, 1f)] public float volume = 0.5f;
        public Vector2 pitchRange = new(0.95f, 1.05f);
    }

    [SerializeField] private DeliveryShopManager manager;
    [SerializeField] private SmartPhone_Main smartphone;
    [Tooltip("Open the whole catalog as one product list, without a category screen.")]
    [SerializeField] private bool directProductList;

    [Header("Screens")]
    [SerializeField] private GameObject categoriesScreen;
    [SerializeField] private GameObject productsScreen;
    [SerializeField] private GameObject basketScreen;
    [Header("Unavailable store screens")]
    [SerializeField] private GameObject closedScreen;
    [SerializeField] private GameObject deliveryScreen;
    [SerializeField] private TMP_Text openingTimeText;
    [SerializeField] private TMP_Text remainingTimeText;
    [SerializeField] private TMP_Text deliveryTitle;
    [SerializeField] private TMP_Text deliveryTimeLabel;

    [Header("Labels and basket bars")]
    [SerializeField] private TMP_Text[] balanceTexts;
    [SerializeField] private TMP_Text categoryTitle;
    [SerializeField] private TMP_Text pageText;
    [SerializeField] private DeliveryBasketBar categoriesBasketBar;
    [SerializeField] private DeliveryBasketBar productsBasketBar;
    [SerializeField] private TMP_Text orderTotal;
    [SerializeField] private TMP_Text deliveryTimeText;
    [SerializeField] private GameObject orderSelection;
    [SerializeField] private Image orderButton;
    [SerializeField] private Color unavailableOrderColor = new(0.3f, 0.3f, 0.3f, 1f);

    [Header("Audio")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private ShopSound navigationSound = new();
    [SerializeField] private ShopSound changeBasketSound = new();
    [SerializeField] private ShopSound orderSound = new();
    [SerializeField] private ShopSound errorSound = new();

    private Screen _screen = Screen.Categories;
    /// <summary>
    /// Screen that OnBack returns to when leaving the basket.
    /// </summary>
    private Screen _beforeBasket = Screen.Categories;
    private Screen DefaultScreen => directProductList ? Screen.Products : Screen.Categories;
    private readonly List<DeliveryCategory> _categories = new();
    private readonly List<DeliveryProduct> _products = new();
    /// <summary>
    /// _openedFrame lets AcceptInput ignore the frame a screen was shown in, so the press that
    /// opened it does not also act on it; the saved product page and index are the selection at the
    /// moment the basket was opened.
    /// </summary>
    private int _categoryIndex, _page, _index, _openedFrame, _savedProductPage, _savedProductIndex;
    /// <summary>
    /// Every move event passes through TryRead before anything else, and the gate is reset whenever
    /// the screen changes.
    /// </summary>
    private readonly DiscreteMoveGate _moveGate = new(0.1f);
    /// <summary>
    /// True when the selection is on the bottom element (basket bar on list screens, order button
    /// on the basket) rather than on a card.
    /// </summary>
    private bool _footer;
    /// <summary>
    /// _closing lasts from Close until the slide-out ends; _confirmingOrder blocks input and
    /// automatic screen changes during the order feedback delay.
    /// </summary>
    private bool _closing, _confirmingOrder;
    /// <summary>
    /// Unscaled time before which input is ignored, set to the end of the opening slide.
    /// </summary>
    private float _allowInputAt;
    private RectTransform _rect;
    private Vector2 _home;
    private Color _orderColor;
    private Tween _transition, _confirmation;
    /// <summary>
    /// One motion per animated transform, created on first use and kept for the component's
    /// lifetime.
    /// </summary>
    private readonly Dictionary<Transform, DeliveryShopMotion> _motions = new();

    [Header("Animation")]
    [SerializeField] private DeliveryCategoryView[] categoryViews = Array.Empty<DeliveryCategoryView>();
    [SerializeField] private DeliveryProductView[] productViews = Array.Empty<DeliveryProductView>();
    [SerializeField] private DeliveryProductView[] basketViews = Array.Empty<DeliveryProductView>();
    [SerializeField, Min(0)] private float transitionDuration = 0.3f;
    [SerializeField] private float slideDistance = 500f;
    [SerializeField, Range(1f, 1.1f)] private float selectedScale = 1.035f;
    [SerializeField, Min(0.01f)] private float cardAppearDuration = 0.22f;
    [SerializeField, Min(0)] private float cardStagger = 0.025f;
    [SerializeField, Min(0)] private float itemPunch = 0.07f;
    [SerializeField, Min(0)] private float numberPunch = 0.18f;
    [SerializeField, Min(0)] private float errorRotation = 5f;
    [SerializeField, Min(0.01f)] private float orderFeedbackDuration = 0.28f;

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 420;

    /// <summary>
    /// open is false while the slide-out runs, so a save taken mid-close restores the shop closed;
    /// productPage and productIndex are the values stored when the basket was opened, not the
    /// current selection.
    /// </summary>
    public string CaptureSave()
        => JsonUtility.ToJson(new ShopViewSave
        {
            open = gameObject.activeSelf && !_closing,
            screen = (int)_screen,
            beforeBasket = (int)_beforeBasket,
            categoryIndex = _categoryIndex,
            page = _page,
            index = _index,
            productPage = _savedProductPage,
            productIndex = _savedProductIndex,
            footer = _footer,
        });

    /// <summary>
    /// Any negative field, an unknown screen or another version throws instead of being repaired;
    /// only categoryIndex is clamped to the rebuilt catalog, while page and index stay as saved
    /// until Refresh clamps them on a list screen.
    /// </summary>
    public void RestoreSave(string json)
    {
        var save = JsonUtility.FromJson<ShopViewSave>(json);
        if (save == null || save.version != 1 || save.screen < 0 || save.screen > (int)Screen.Delivery
            || save.beforeBasket < 0 || save.beforeBasket > (int)Screen.Delivery || save.categoryIndex < 0
            || save.page < 0 || save.index < 0 || save.productPage < 0 || save.productIndex < 0)
            throw new InvalidOperationException("Invalid saved shop location.");

        // Categories are rebuilt first so the clamp uses the current catalog, e.g. a saved
        // categoryIndex of 7 with 3 categories becomes 2.
        BuildCategories();
        _screen = (Screen)save.screen;
        _beforeBasket = (Screen)save.beforeBasket;
        _categoryIndex = Mathf.Clamp(save.categoryIndex, 0, Mathf.Max(0, _categories.Count - 1));
        _page = save.page;
        _index = save.index;
        _savedProductPage = save.productPage;
        _savedProductIndex = save.productIndex;
        _footer = save.footer;
        _closing = _confirmingOrder = false;
        // In category mode the product list is refilled for the saved category; the raw title set
        // here is replaced by LocalizedTitle on the next Refresh.
        if (!directProductList)
        {
            _products.Clear();
            if (_categories.Count > 0)
            {
                AddProducts(_categories[_categoryIndex]);
                if (categoryTitle != null) categoryTitle.text = _categories[_categoryIndex].title;
            }
        }
        // Activating runs OnEnable, which subscribes input and calls Refresh; deactivating an
        // active object runs OnDisable.
        gameObject.SetActive(save.open);
    }

    /// <summary>Finds the hierarchy references by their object names.</summary>
    [ContextMenu("Collect UI References")]
    private void CollectUIReferences()
    {
        // Each path is relative to its screen root; a missing root or child leaves the field null,
        // which every user below checks for.
        categoriesScreen = transform.Find("Categories_Screen")?.gameObject;
        productsScreen = transform.Find("Items_List")?.gameObject;
        basketScreen = transform.Find("Basket_List")?.gameObject;
        closedScreen = transform.Find("ClosedByNight")?.gameObject;
        deliveryScreen = transform.Find("Delivery")?.gameObject;
        openingTimeText = Find<TMP_Text>(closedScreen, "Text (TMP) (3)");
        remainingTimeText = Find<TMP_Text>(deliveryScreen, "Text (TMP) (3)");
        deliveryTitle = Find<TMP_Text>(deliveryScreen, "Text (TMP)");
        deliveryTimeLabel = Find<TMP_Text>(deliveryScreen, "Text (TMP) (1)");
        categoryViews = Collect<DeliveryCategoryView>(categoriesScreen, "Categories");
        productViews = Collect<DeliveryProductView>(productsScreen, "Items_Grid");
        basketViews = Collect<DeliveryProductView>(basketScreen, "Items_Grid");
        categoriesBasketBar = Find<DeliveryBasketBar>(categoriesScreen, "Basket_Zone (1)");
        productsBasketBar = Find<DeliveryBasketBar>(productsScreen, "Basket_Zone");
        // One balance label per screen, all written with the same value by Refresh.
        balanceTexts = new[]
        {
            Find<TMP_Text>(categoriesScreen, "Money"), Find<TMP_Text>(productsScreen, "Money (1)"),
            Find<TMP_Text>(basketScreen, "Money (1)"), Find<TMP_Text>(closedScreen, "Money (1)"),
            Find<TMP_Text>(deliveryScreen, "Money (1)"),
        };
        categoryTitle = Find<TMP_Text>(productsScreen, "Category_Title");
        pageText = Find<TMP_Text>(productsScreen, "Page");
        orderTotal = Find<TMP_Text>(basketScreen, "Line/Cost");
        deliveryTimeText = Find<TMP_Text>(basketScreen, "Line/DeliverText (1)");
        orderSelection = basketScreen != null ? basketScreen.transform.Find("Line/Line (1)")?.gameObject : null;
        orderButton = Find<Image>(basketScreen, "Line");
        smartphone = GetComponentInParent<SmartPhone_Main>(true);
    }

    /// <summary>
    /// Returns null when the root, the child or the component is missing.
    /// </summary>
    private static T Find<T>(GameObject root, string path) where T : Component
    {
        if (root == null) return null;
        Transform child = root.transform.Find(path);
        return child != null ? child.GetComponent<T>() : null;
    }

    /// <summary>
    /// Includes inactive children in hierarchy order; the array length becomes the page size for
    /// that screen.
    /// </summary>
    private static T[] Collect<T>(GameObject root, string path) where T : Component
    {
        Transform parent = root != null ? root.transform.Find(path) : null;
        return parent != null ? parent.GetComponentsInChildren<T>(true) : Array.Empty<T>();
    }

    /// <summary>
    /// _home is the resting position that Open and Close slide relative to and OnDisable snaps back
    /// to; the order button's starting color is kept so Refresh can restore it after graying it
    /// out.
    /// </summary>
    private void Awake()
    {
        _rect = (RectTransform)transform;
        _home = _rect.anchoredPosition;
        if (orderButton != null) _orderColor = orderButton.color;
    }

    /// <summary>
    /// Each open starts on the first category and the default screen, placed slideDistance below
    /// home and tweened up. For example, with 500 and 0.3 s the panel rises 500 units, and input is
    /// accepted only after those 0.3 s. SetActive runs OnEnable and its Refresh before SwitchScreen
    /// resets the selection.
    /// </summary>
    public void Open()
    {
        gameObject.SetActive(true);
        _closing = false;
        BuildCategories();
        _categoryIndex = 0;
        SwitchScreen(DefaultScreen);
        if (_transition.isAlive) _transition.Stop();
        _rect.anchoredPosition = _home - Vector2.up * slideDistance;
        _transition = Tween.UIAnchoredPosition(_rect, _home, transitionDuration, ease: Ease.OutSine);
        _allowInputAt = Time.unscaledTime + transitionDuration;
    }

    /// <summary>
    /// Both performed and canceled move events reach OnMove so the gate also sees the stick being
    /// released. Discounts are ensured before the manager's Changed event is hooked to Refresh.
    /// </summary>
    private void OnEnable()
    {
        _closing = false;
        _openedFrame = Time.frameCount;
        _moveGate.Reset(InputManager.Controls.SmartPhone.Move);
        InputManager.Controls.SmartPhone.Move.performed += OnMove; InputManager.Controls.SmartPhone.Move.canceled += OnMove;
        InputManager.Controls.SmartPhone.Use.performed += OnUse;
        InputManager.Controls.SmartPhone.Exit.performed += OnBack;
        GameLocalization.Changed += Refresh;
        if (manager != null)
        {
            manager.EnsureDiscounts();
            manager.Changed += Refresh;
        }
        BuildCategories();
        // A restored Categories screen is moved to the product list when the category screen is
        // not used.
        if (directProductList && _screen == Screen.Categories) _screen = DefaultScreen;
        Refresh();
    }

    /// <summary>
    /// Undoes every OnEnable subscription. Stopping the tweens also drops Close's completion
    /// callback, which is why a pending close deactivates the object directly below.
    /// </summary>
    private void OnDisable()
    {
        InputManager.Controls.SmartPhone.Move.performed -= OnMove; InputManager.Controls.SmartPhone.Move.canceled -= OnMove;
        InputManager.Controls.SmartPhone.Use.performed -= OnUse;
        InputManager.Controls.SmartPhone.Exit.performed -= OnBack;
        GameLocalization.Changed -= Refresh;
        if (manager != null) manager.Changed -= Refresh;
        if (_transition.isAlive) _transition.Stop();
        if (_confirmation.isAlive) _confirmation.Stop();
        _confirmingOrder = false;
        ResetMotions();
        if (_rect != null) _rect.anchoredPosition = _home;
        if (_closing && gameObject.activeSelf) gameObject.SetActive(false);
        // CloseApp runs only when this object itself is inactive, not when a parent hierarchy is
        // being disabled.
        if (!gameObject.activeSelf && smartphone != null) smartphone.CloseApp();
    }

    /// <summary>
    /// Categories are deduplicated by reference and nulls skipped. In direct mode the product list
    /// is refilled here; otherwise more categories than views only logs a warning, since OnMove
    /// cannot reach the extra ones.
    /// </summary>
    private void BuildCategories()
    {
        _categories.Clear();
        if (directProductList) _products.Clear();
        if (manager == null || manager.Catalog == null || manager.Catalog.categories == null) return;
        foreach (DeliveryCategory category in manager.Catalog.categories)
            if (category != null && !_categories.Contains(category)) _categories.Add(category);
        if (directProductList)
            foreach (DeliveryCategory category in _categories) AddProducts(category);
        else if (categoryViews != null && _categories.Count > categoryViews.Length)
            Debug.LogWarning("DeliveryShopUI: add category views for every catalog category.", this);
    }

    /// <summary>
    /// Relies on manager being set, which every caller ensures. Hidden products are filtered out,
    /// and a product listed in two categories appears only once.
    /// </summary>
    private void AddProducts(DeliveryCategory category)
    {
        if (category.products == null) return;
        foreach (DeliveryProduct product in category.products)
            if (product != null && manager.IsProductVisible(product) && !_products.Contains(product)) _products.Add(product);
    }

    /// <summary>
    /// Runs on every Refresh so visibility changes from the manager show up at once; an
    /// out-of-range category index leaves the list empty.
    /// </summary>
    private void RebuildProducts()
    {
        _products.Clear();
        if (directProductList) foreach (DeliveryCategory category in _categories) AddProducts(category);
        else if (_categoryIndex >= 0 && _categoryIndex < _categories.Count) AddProducts(_categories[_categoryIndex]);
    }

    /// <summary>
    /// Input counts only with no blocking phone call, no close or order confirmation in progress, a
    /// manager present, the phone not being put away, a frame after the screen was shown and the
    /// opening slide finished.
    /// </summary>
    private bool AcceptInput => !PhoneCallManager.BlocksPhoneApps && !_closing && !_confirmingOrder
        && manager != null && (smartphone == null || !smartphone.IsPuttingAway)
        && Time.frameCount != _openedFrame && Time.unscaledTime >= _allowInputAt;

    /// <summary>
    /// Starts at the first item; the basket opens with the order button selected. Refresh runs
    /// before AnimatePage because only views active in the hierarchy are animated.
    /// </summary>
    private void SwitchScreen(Screen screen)
    {
        ResetMotions();
        _screen = screen; _page = _index = 0;
        _footer = screen == Screen.Basket; _openedFrame = Time.frameCount;
        _moveGate.Reset(InputManager.Controls.SmartPhone.Move); Refresh(); AnimatePage();
    }

    private void OnMove(InputAction.CallbackContext context)
    {
        // The gate reads before the other checks so it always sees every event; movement does
        // nothing while an order is pending or the shop is closed.
        if (!_moveGate.TryRead(context, out Vector2 move) || !AcceptInput || manager.HasPendingOrder || !manager.IsOpen) return;
        int previousPage = _page, previousIndex = _index, previousCategory = _categoryIndex;
        bool previousFooter = _footer;
        if (_screen == Screen.Categories)
        {
            // Only categories that have a view can be selected.
            int catalogueCount = Mathf.Min(_categories.Count, categoryViews?.Length ?? 0);
            if (move.y == 0 || catalogueCount == 0) return;
            // Up (positive y) lowers the index. With 3 categories: index 1 down gives Clamp(1 + 1)
            // = 2, index 2 down moves to the footer, and up from the footer returns to index 2.
            if (_footer) { if (move.y > 0) _footer = false; }
            else if (move.y < 0 && _categoryIndex == catalogueCount - 1) _footer = true;
            else _categoryIndex = Mathf.Clamp(_categoryIndex - (int)move.y, 0, catalogueCount - 1);
        }
        else
        {
            int pageSize = PageSize;
            if (pageSize == 0) return;
            // Product and basket grids delegate paging and footer movement to
            // DeliveryShopNavigation, flagged for the basket screen.
            DeliveryShopNavigation.Move((int)move.x, (int)move.y, ItemCount, pageSize,
                ref _page, ref _index, ref _footer, _screen == Screen.Basket);
        }
        // A move that changes nothing returns silently, so pushing against an edge plays no sound.
        if (previousPage == _page && previousIndex == _index && previousCategory == _categoryIndex
            && previousFooter == _footer) return;
        // On a page change motions are reset before redrawing, then the new page's cards replay
        // their appear animation and the page number pulses.
        if (previousPage != _page) ResetMotions();
        Refresh();
        if (previousPage != _page)
        {
            AnimatePage();
            Pulse(pageText != null ? pageText.transform : null, numberPunch);
        }
        if (smartphone != null) smartphone.NavigationAnimate(move, false);
        Play(navigationSound, "Navigate");
    }

    /// <summary>
    /// Zero when no views are assigned, which disables grid navigation.
    /// </summary>
    private int PageSize => (_screen == Screen.Basket ? basketViews : productViews) is { } views ? views.Length : 0;
    /// <summary>
    /// Basket entries on the basket screen, filtered products elsewhere.
    /// </summary>
    private int ItemCount => _screen == Screen.Basket ? manager.State.Basket.Count : _products.Count;

    private void OnUse(InputAction.CallbackContext context)
    {
        // Only the performed phase acts; pressing while an order is pending or the shop is closed
        // gives error feedback.
        if (!context.performed || InputManager.IsUseBlocked || !AcceptInput) return;
        if (manager.HasPendingOrder || !manager.IsOpen) { Reject(); return; }
        int i;
        if (_screen == Screen.Categories)
        {
            if (_footer) { OpenBasket(); return; }
            if (_categoryIndex >= _categories.Count) { Reject(); return; }
            // Choosing a category refills the product list for it before switching, and keeps
            // _categoryIndex so going back highlights the same category.
            _products.Clear(); DeliveryCategory category = _categories[_categoryIndex];
            AddProducts(category);
            if (categoryTitle != null) categoryTitle.text = category.LocalizedTitle;
            smartphone?.PlaySound("Confirm");
            if (smartphone != null) smartphone.ActionAnimate(1f);
            SwitchScreen(Screen.Products);
        }
        else if (_screen == Screen.Products)
        {
            if (_footer) { OpenBasket(); return; }
            // Global item index from page and slot, e.g. page 1 with 6 views and slot 2 gives 8.
            i = _page * PageSize + _index;
            if (i < _products.Count && manager.TryAdd(_products[i])) BasketChangedFeedback(); else Reject();
        }
        else
        {
            if (_footer)
            {
                // Set before TryPlaceOrder so any Refresh during the call or the feedback delay
                // leaves the screen alone. After the delay, the switch to the default screen lets
                // Refresh pick the Delivery screen if an order is now pending.
                _confirmingOrder = true;
                if (manager.TryPlaceOrder())
                {
                    Play(orderSound, "Order");
                    if (smartphone != null) smartphone.ActionAnimate(1.4f);
                    Pulse(orderButton != null ? orderButton.transform : null, 0.14f, 4f);
                    Pulse(orderTotal != null ? orderTotal.transform : null, numberPunch);
                    _confirmation = Tween.Delay(orderFeedbackDuration).OnComplete(() =>
                    {
                        _confirmingOrder = false;
                        SwitchScreen(DefaultScreen);
                    });
                }
                else { _confirmingOrder = false; Reject(); }
                return;
            }
            i = _page * PageSize + _index;
            // Removes by the product of basket entry i; an index past the basket gives error
            // feedback.
            if (i < manager.State.Basket.Count && manager.TryRemove(manager.State.Basket[i].Product)) BasketChangedFeedback(); else Reject();
        }
    }

    /// <summary>Shows the basket, whether it was reached from a catalogue or from a product list.</summary>
    private void OpenBasket()
    {
        smartphone?.PlaySound("Confirm");
        // Remembers where the basket was opened from so OnBack can put the selection back on the
        // same slot.
        _beforeBasket = _screen;
        _savedProductPage = _page; _savedProductIndex = _index;
        if (smartphone != null) smartphone.ActionAnimate(1f);
        SwitchScreen(Screen.Basket);
    }

    private void OnBack(InputAction.CallbackContext context)
    {
        // From the default, Closed or Delivery screen back closes the shop; from the basket it
        // returns to the screen it came from; from a category's product list it returns to the
        // categories.
        if (!AcceptInput) return;
        smartphone?.PlaySound("Back");
        if (_screen == DefaultScreen || _screen == Screen.Closed || _screen == Screen.Delivery) Close();
        else if (_screen == Screen.Basket)
        {
            SwitchScreen(_beforeBasket);
            // Restored after SwitchScreen, which zeroes them; footer is set so the selection lands
            // on the basket bar, and Refresh clamps the page and index if the list shrank
            // meanwhile.
            _page = _savedProductPage;
            _index = _savedProductIndex;
            _footer = true;
            Refresh();
        }
        else SwitchScreen(DefaultScreen);
        if (smartphone != null) smartphone.ActionAnimate(0.65f);
        if (GameManager.Instance != null) GameManager.Instance.ReportTutorial(TutorialSignal.PhoneBack);
    }

    /// <summary>
    /// Slides the panel down and deactivates it when the tween ends; _closing blocks input for the
    /// duration.
    /// </summary>
    private void Close()
    {
        _closing = true;
        if (_transition.isAlive) _transition.Stop();
        _transition = Tween.UIAnchoredPosition(_rect, _home - Vector2.up * slideDistance, transitionDuration, ease: Ease.InSine)
            .OnComplete(() => gameObject.SetActive(false));
    }

    /// <summary>
    /// Central redraw, run after every input change, localization change and manager change.
    /// </summary>
    private void Refresh()
    {
        if (manager == null) return;
        manager.RefreshProductAvailability(true);
        RebuildProducts();
        bool unavailable = manager.HasPendingOrder || !manager.IsOpen;
        if (!_confirmingOrder)
        {
            // A pending order outranks a closed shop. A Closed or Delivery screen falls back to
            // the default screen once the shop is usable again. A forced switch resets the
            // selection without the appear animation.
            Screen expected = manager.HasPendingOrder ? Screen.Delivery : !manager.IsOpen ? Screen.Closed
                : _screen is Screen.Closed or Screen.Delivery ? DefaultScreen : _screen;
            if (expected != _screen)
            {
                ResetMotions();
                _screen = expected; _index = _page = 0; _footer = false;
                _openedFrame = Time.frameCount; _moveGate.Reset(InputManager.Controls.SmartPhone.Move);
            }
        }
        if (categoriesScreen != null) categoriesScreen.SetActive(_screen == Screen.Categories);
        if (productsScreen != null) productsScreen.SetActive(_screen == Screen.Products);
        if (basketScreen != null) basketScreen.SetActive(_screen == Screen.Basket);
        if (closedScreen != null) closedScreen.SetActive(_screen == Screen.Closed);
        if (deliveryScreen != null) deliveryScreen.SetActive(_screen == Screen.Delivery);
        DeliveryShopState state = manager.State;
        if (!directProductList && categoryTitle != null && _categoryIndex < _categories.Count)
            categoryTitle.text = _categories[_categoryIndex].LocalizedTitle;
        // At least one basket slot, or 4 when there is no catalog.
        int slots = manager.Catalog != null ? Mathf.Max(1, manager.Catalog.basketSlots) : 4;
        if (balanceTexts != null && SceneVariables.Instance != null)
            foreach (TMP_Text text in balanceTexts)
                if (text != null) text.text = SceneVariables.Instance.currentMoney.ToString("0.##", CultureInfo.InvariantCulture);
        if (categoryViews != null)
            for (int i = 0; i < categoryViews.Length; i++)
                if (categoryViews[i] != null) categoryViews[i].Show(i < _categories.Count ? _categories[i] : null, !_footer && i == _categoryIndex, unavailable);
        if (categoriesBasketBar != null) categoriesBasketBar.Show(state, slots, _screen == Screen.Categories && _footer);
        if (productsBasketBar != null) productsBasketBar.Show(state, slots, _screen == Screen.Products && _footer);
        if (_screen == Screen.Products || _screen == Screen.Basket)
        {
            DeliveryProductView[] views = _screen == Screen.Products ? productViews : basketViews;
            int pageSize = views != null ? views.Length : 0;
            if (pageSize > 0)
            {
                // Keeps the page within range and the index within the visible cards. For example,
                // with 6 views and 8 items, page 1 shows 2 cards and an index of 4 becomes 1. An
                // empty page moves the selection to the footer.
                _page = Mathf.Clamp(_page, 0, DeliveryShopNavigation.PageCount(ItemCount, pageSize) - 1);
                int visible = Mathf.Min(pageSize, ItemCount - _page * pageSize);
                _index = Mathf.Clamp(_index, 0, Mathf.Max(0, visible - 1));
                if (visible == 0) _footer = true;
                for (int i = 0; i < pageSize; i++)
                {
                    int index = _page * pageSize + i;
                    // Slots past the visible items get a null product; on the product screen the
                    // last argument marks products the manager would not let the player add.
                    DeliveryProduct product = i < visible ? (_screen == Screen.Products ? _products[index] : state.Basket[index].Product) : null;
                    if (views[i] != null) views[i].Show(product, state, !_footer && _index == i,
                        _screen == Screen.Products && !manager.CanAddProduct(product));
                }
                if (_screen == Screen.Products && pageText != null)
                {
                    int pages = DeliveryShopNavigation.PageCount(ItemCount, pageSize);
                    // Arrows appear only toward existing pages, e.g. page 2 of 3 reads "< 2/3 >".
                    pageText.text = $"{(_page > 0 ? "<" : " ")} {_page + 1}/{pages} {(_page + 1 < pages ? ">" : " ")}";
                }
            }
        }
        if (orderTotal != null) orderTotal.text = DeliveryProductView.FormatMoney(state.Total);
        if (deliveryTimeText != null && SceneVariables.Instance != null)
            deliveryTimeText.text = GameLocalization.Text("shop.delivery_hours",
                (Mathf.Max(0, SceneVariables.Instance.deliveryMinutes) / 60f).ToString("0.#", CultureInfo.InvariantCulture));
        if (orderSelection != null) orderSelection.SetActive(_screen == Screen.Basket && _footer);
        if (orderButton != null) orderButton.color = manager.CanPlaceOrder ? _orderColor : unavailableOrderColor;
        // Opening hour padded to two digits, e.g. 7 shows "07:00".
        if (openingTimeText != null) openingTimeText.text = $"{manager.OpeningHour:D2}:00";
        bool readyForPickup = manager.IsReadyForPickup;
        if (deliveryTitle != null)
            deliveryTitle.text = GameLocalization.Text(readyForPickup ? "shop.arrived" : "shop.on_the_way");
        if (deliveryTimeLabel != null)
            deliveryTimeLabel.text = GameLocalization.Text(readyForPickup ? "shop.pickup_at" : "shop.arrives_in");
        if (remainingTimeText != null)
        {
            int remaining = Mathf.Max(0, manager.RemainingMinutes);
            remainingTimeText.text = readyForPickup
                ? GameLocalization.Text("shop.the_door")
                : GameLocalization.Text("shop.remaining_time", remaining / 60, (remaining % 60).ToString("D2"));
        }
        // While the shop is unavailable no element is focused.
        RefreshFocus(unavailable);
    }

    /// <summary>
    /// Error sound plus a shake of the selected element, or of the whole panel when nothing is
    /// selected.
    /// </summary>
    private void Reject()
    {
        Play(errorSound, "Error");
        if (smartphone != null) smartphone.ActionAnimate(0.55f);
        Transform target = SelectedTarget();
        Pulse(target != null ? target : transform, 0.035f, errorRotation, true);
    }

    private DeliveryShopMotion Motion(Transform target)
    {
        if (!_motions.TryGetValue(target, out DeliveryShopMotion motion)) _motions.Add(target, motion = new DeliveryShopMotion(target));
        return motion;
    }

    /// <summary>
    /// Null or inactive targets are skipped, so feedback on hidden elements is dropped rather than
    /// queued.
    /// </summary>
    private void Pulse(Transform target, float amount, float rotation = 0f, bool shake = false)
    {
        if (target != null && target.gameObject.activeInHierarchy) Motion(target).Pulse(amount, rotation, shake);
    }

    private void Focus(Transform target, bool selected)
    {
        if (target != null && target.gameObject.activeInHierarchy) Motion(target).Focus(selected ? selectedScale : 1f);
    }

    /// <summary>
    /// Returns every cached motion to rest, including those on screens not currently shown.
    /// </summary>
    private void ResetMotions() { foreach (DeliveryShopMotion motion in _motions.Values) motion.Reset(); }

    /// <summary>
    /// Maps the selection state to the transform it highlights; nothing is selectable on the Closed
    /// and Delivery screens.
    /// </summary>
    private Transform SelectedTarget()
    {
        if (_screen == Screen.Closed || _screen == Screen.Delivery) return null;
        if (_footer)
        {
            if (_screen == Screen.Basket) return orderButton != null ? orderButton.transform : null;
            DeliveryBasketBar bar = _screen == Screen.Categories ? categoriesBasketBar : productsBasketBar;
            return bar != null ? bar.transform : null;
        }
        if (_screen == Screen.Categories)
            return _categoryIndex < categoryViews.Length && categoryViews[_categoryIndex] != null ? categoryViews[_categoryIndex].transform : null;
        DeliveryProductView[] views = _screen == Screen.Products ? productViews : basketViews;
        return _index < views.Length && views[_index] != null ? views[_index].transform : null;
    }

    /// <summary>
    /// Every known view and bar is scaled to selectedScale if it is the selected one and to 1
    /// otherwise.
    /// </summary>
    private void RefreshFocus(bool locked)
    {
        Transform selected = locked ? null : SelectedTarget();
        foreach (DeliveryCategoryView view in categoryViews) if (view != null) Focus(view.transform, view.transform == selected);
        foreach (DeliveryProductView view in productViews) if (view != null) Focus(view.transform, view.transform == selected);
        foreach (DeliveryProductView view in basketViews) if (view != null) Focus(view.transform, view.transform == selected);
        if (categoriesBasketBar != null) Focus(categoriesBasketBar.transform, categoriesBasketBar.transform == selected);
        if (productsBasketBar != null) Focus(productsBasketBar.transform, productsBasketBar.transform == selected);
        if (orderButton != null) Focus(orderButton.transform, orderButton.transform == selected);
    }

    /// <summary>
    /// Cards appear in order with a delay of i * cardStagger, e.g. with 0.025 the fourth card
    /// starts 0.075 s after the first; the Closed and Delivery screens are not animated.
    /// </summary>
    private void AnimatePage()
    {
        if (_screen == Screen.Categories)
        {
            for (int i = 0; i < categoryViews.Length; i++)
                if (categoryViews[i] != null && categoryViews[i].gameObject.activeInHierarchy)
                    Motion(categoryViews[i].transform).Appear(cardAppearDuration, i * cardStagger);
            return;
        }
        if (_screen == Screen.Products || _screen == Screen.Basket)
        {
            DeliveryProductView[] views = _screen == Screen.Products ? productViews : basketViews;
            for (int i = 0; i < views.Length; i++)
                if (views[i] != null && views[i].gameObject.activeInHierarchy)
                    Motion(views[i].transform).Appear(cardAppearDuration, i * cardStagger);
        }
    }

    /// <summary>
    /// Feedback after a successful add or remove. It pulses the selected card and its quantity,
    /// then the product screen's basket bar and total, or the order total on the basket screen.
    /// </summary>
    private void BasketChangedFeedback()
    {
        Play(changeBasketSound, "Basket");
        if (smartphone != null) smartphone.ActionAnimate(1f);
        Pulse(SelectedTarget(), itemPunch, 2f);
        DeliveryProductView[] views = _screen == Screen.Products ? productViews : basketViews;
        if (!_footer && _index < views.Length && views[_index] != null)
            Pulse(views[_index].QuantityTarget, numberPunch);
        if (_screen == Screen.Products && productsBasketBar != null)
        {
            Pulse(productsBasketBar.transform, 0.035f);
            Pulse(productsBasketBar.TotalTarget, numberPunch);
        }
        else Pulse(orderTotal != null ? orderTotal.transform : null, numberPunch);
    }

    /// <summary>
    /// Without an audio source or clips the phone's named fallback sound plays instead; a null clip
    /// drawn at random plays nothing.
    /// </summary>
    private void Play(ShopSound sound, string fallback)
    {
        if (audioSource == null || sound == null || sound.clips == null || sound.clips.Length == 0)
        {
            smartphone?.PlaySound(fallback);
            return;
        }

        AudioClip clip = sound.clips[UnityEngine.Random.Range(0, sound.clips.Length)];
        if (clip == null) return;
        // Pitch is set on the shared source for each play.
        audioSource.pitch = UnityEngine.Random.Range(sound.pitchRange.x, sound.pitchRange.y);
        audioSource.PlayOneShot(clip, sound.volume);
    }
}
