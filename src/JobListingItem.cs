/*
 * Shows one job entry: the title follows the current language through GameLocalization.Changed
 * while enabled, and Setup stores the job and adds one skill icon per required skill.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class JobListingItem : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private Transform salaryContainer;
    [SerializeField] private Transform skillIconContainer;
    [SerializeField] private GameObject skillIconPrefab;
    public JobData Data;

    private void OnEnable() { GameLocalization.Changed += RefreshTitle; RefreshTitle(); }
    private void OnDisable() { GameLocalization.Changed -= RefreshTitle; }
    private void RefreshTitle()
    {
        // Null checks let OnEnable run before Setup has assigned Data.
        if (titleText != null && Data != null) titleText.text = Data.LocalizedTitle;
    }

    public void Setup(JobData data)
    {
        Data = data;
        RefreshTitle();

        foreach (var skillType in Data.requiredSkills)
        {
            var icon = Instantiate(skillIconPrefab, skillIconContainer);
            // Icons come from the scene-wide skill database looked up by skill type.
            icon.GetComponent<Image>().sprite = SceneVariables.Instance.skillDatabase.GetIcon(skillType);
        }
    }
}
