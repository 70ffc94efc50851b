using UnityEngine;
using UnityEngine.Rendering;

public partial class Level {
    public enum Kind { Pickup, Inspect, PharmacyHand, Payphone }

    // Интерактивный объект истории: подбор, осмотр крупным планом, телефон.
    public class Interact : MonoBehaviour {
        public Kind kind;
        public string closeup;  // крупный план при осмотре
        public Level level;
    }

    // триггер-коллайдер и Interact на квад спрайта
    void MakeInteract(GameObject go, Kind k, string closeup) {
        var q = go.transform.GetChild(0);
        var bc = q.gameObject.AddComponent<BoxCollider>();
        bc.center = new Vector3(0, 0.5f, 0); bc.size = new Vector3(1, 1, 0.3f); bc.isTrigger = true;
        var ip = q.gameObject.AddComponent<Interact>();
        ip.kind = k; ip.closeup = closeup; ip.level = this;
    }
}
