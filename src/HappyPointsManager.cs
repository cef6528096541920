/*
 * Owns the row of HappyPoint slots, taken in order from the children of pointsSlots, and tracks
 * _currentPoint as the number of leading slots that are stamped. SetPoint moves that count step by
 * step during gameplay. The report path resets every slot, reveals the stamps one at a time in a
 * coroutine, and can be finished instantly with CompleteReportPoints. Slots at or above a given
 * limit are shown broken, and RevealLimitChange animates the slots between an old and a new limit
 * one after another. Every public entry calls Initialize, so these methods also work before Awake
 * has run.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PrimeTween;

public class HappyPointsManager : MonoBehaviour
{
    [SerializeField] private GameObject pointsSlots;
    [SerializeField] private List<GameObject> listOfPoints = new List<GameObject>();
    int _currentPoint;
    int _currentMaxPoints;
    bool _initialized;

    void Awake()
    {
        Initialize();
    }

    void Initialize()
    {
        if (_initialized) return;

        // Anything assigned in the inspector is discarded, so the list matches the child order
        // exactly.
        listOfPoints.Clear();
        _currentMaxPoints = pointsSlots.transform.childCount;

        for (int i = 0; i < pointsSlots.transform.childCount; i++)
        {
            listOfPoints.Add(pointsSlots.transform.GetChild(i).gameObject);
        }

        _initialized = true;
    }

    // El setter HappyPoints lo llama continuamente, así que el control de cada
    // slot se hace aquí de forma incremental en lugar de repintarlos todos.
    public void SetPoint(int newPoints)
    {
        Initialize();

        // For example, 7 with 5 slots clamps to 5. From _currentPoint 2, slots 2, 3 and 4 are
        // stamped.
        int targetPoints = Mathf.Clamp(newPoints, 0, _currentMaxPoints);

        if (targetPoints > _currentPoint)
        {
            // Sumar: estampar los slots que faltan
            for (int i = _currentPoint; i < targetPoints; i++)
            {
                AddPoint(i);
            }
        }
        else if (targetPoints < _currentPoint)
        {
            // Restar: quitar los slots sobrantes empezando por arriba
            for (int i = _currentPoint - 1; i >= targetPoints; i--)
            {
                // Slots are removed from the highest index down. For example, going from 4 to 1
                // clears slots 3, 2 and 1.
                SubstractPoint(i);
            }
        }

        _currentPoint = targetPoints;
    }

    private void AddPoint(int index)
    {
        HappyPoint point = listOfPoints[index].GetComponent<HappyPoint>();

        // The check keeps a slot that is already stamped from replaying its animation.
        if (!point.blHappy)
        {
            point.SetHappyState(true); // Estampar con animación
        }
    }

    private void SubstractPoint(int index)
    {
        HappyPoint point = listOfPoints[index].GetComponent<HappyPoint>();

        if (point.blHappy)
        {
            point.SetHappyState(false); // Quitar (screenshake solo al añadir)
        }
    }

    // Mostrar/ocultar los slots correspondientes a faltas.
    public void SetupBrokenSlots(int maxPoints)
    {
        Initialize();

        for (int i = 0; i < listOfPoints.Count; i++)
        {
            HappyPoint point = listOfPoints[i].GetComponent<HappyPoint>();
            // For example, maxPoints 3 breaks slot 3 and every slot after it. A maxPoints at or
            // above the slot count breaks none.
            bool shouldBeBroken = i >= maxPoints;

            point.SetBroken(shouldBeBroken);
        }
    }

    public void PrepareForReport(int baseMaxPoints)
    {
        Initialize();
        // Every slot is cleared without animation so the reveal counts up from zero.
        _currentPoint = 0;

        foreach (GameObject pointObject in listOfPoints)
        {
            pointObject.GetComponent<HappyPoint>().SetHappyImmediately(false);
        }

        SetupBrokenSlots(baseMaxPoints);
    }

    public IEnumerator RevealReportPoints(int points, float interval, System.Action<int> onStamp = null)
    {
        Initialize();
        int targetPoints = Mathf.Clamp(points, 0, _currentMaxPoints);
        Sequence lastStamp = default;

        for (int i = 0; i < targetPoints; i++)
        {
            HappyPoint point = listOfPoints[i].GetComponent<HappyPoint>();
            int stampIndex = i;
            // The loop index is copied so each callback reports its own slot rather than the final
            // value of i.
            lastStamp = point.PlayReportStamp(() => onStamp?.Invoke(stampIndex));
            _currentPoint = i + 1;

            // There is no pause after the last stamp; instead the loop below waits for that
            // stamp's sequence to finish. A disabled slot returns a sequence that is not alive, so
            // the coroutine ends at once.
            if (i < targetPoints - 1)
                yield return new WaitForSeconds(Mathf.Max(0f, interval));
        }

        while (lastStamp.isAlive) yield return null;
    }

    public void CompleteReportPoints(int points, int baseMaxPoints)
    {
        Initialize();
        // Jumps straight to the final report state, with the same clamping as the reveal.
        _currentPoint = Mathf.Clamp(points, 0, _currentMaxPoints);

        for (int i = 0; i < listOfPoints.Count; i++)
        {
            listOfPoints[i].GetComponent<HappyPoint>().SetHappyImmediately(i < _currentPoint);
        }

        SetupBrokenSlots(baseMaxPoints);
    }

    public RectTransform GetSlotRect(int index)
    {
        Initialize();
        if (index < 0 || index >= listOfPoints.Count) return null;
        return listOfPoints[index].transform as RectTransform;
    }

    // Aplica el nuevo maximo animando los slots implicados: al reducirlo
    // algunos diamantes se rompen, y al ampliarlo se reparan.
    public IEnumerator RevealLimitChange(int oldLimit, int newLimit, System.Action<int, bool> onChanged = null)
    {
        Initialize();
        int previous = Mathf.Clamp(oldLimit, 0, _currentMaxPoints);
        int next = Mathf.Clamp(newLimit, 0, _currentMaxPoints);
        // For example, going from 5 to 3 breaks slots 3 and 4, and going from 3 to 5 repairs them.
        // Equal limits touch no slot.
        bool restored = next > previous;
        int first = Mathf.Min(previous, next);
        int last = Mathf.Max(previous, next);

        for (int i = first; i < last; i++)
        {
            Sequence animation = listOfPoints[i]
                .GetComponent<HappyPoint>()
                .AnimateBroken(!restored);
            // onChanged fires when each slot's animation starts, and the next slot waits until
            // that animation ends.
            onChanged?.Invoke(i, restored);
            while (animation.isAlive) yield return null;
        }
    }
}
