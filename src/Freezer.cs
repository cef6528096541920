/*
 * Hands out a limited number of products. Each successful interaction spawns one copy of
 * _productType at the spawn point with a forward push, and when the count reaches zero the
 * interaction point is hidden until GameManager.OnNewDayStarted refills it.
 */
using UnityEngine;

public class Freezer : MonoBehaviour
{
    [SerializeField] private GameObject _productType;
    [SerializeField] private int _productCount = 2;
    [SerializeField] private GameObject _getInteract;
    [SerializeField] private Transform _spawnPoint;
    InteractPoint getPoint;

    private void Awake()
    {
        getPoint = _getInteract.GetComponent<InteractPoint>();
        getPoint.Setup(GetProduct);
    }
    private void OnEnable()
    {
        GameManager.OnNewDayStarted += UpdateFood;
    }
    private void OnDisable()
    {
        GameManager.OnNewDayStarted -= UpdateFood;
    }

    void UpdateFood()
    {
        // Refills to a fixed 2, not to the value set in the inspector.
        _productCount = 2;
        _getInteract.SetActive(true);
    }
    InteractionResult GetProduct()
    {
        if (_productCount <= 0)
        {
            return default;
        }

        _productCount--;
        SpawnProduct();
        if (_productCount <= 0)
        {
            _getInteract.SetActive(false);
        }

        return new InteractionResult
        {
            success = true,
            consumeHeldItem = false,
            givePlayerItem = null
        };
    }

    public void SpawnProduct()
    {
        GameObject go = SaveAssets.Spawn(_productType, _spawnPoint.position, Quaternion.identity);
        // The prefab must carry a Rigidbody, because GetComponent's result is used directly.
        go.GetComponent<Rigidbody>().AddForce(transform.forward * 5f, ForceMode.Impulse);
    }
}
