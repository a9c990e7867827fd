// Stand-in for Unity (UnityEngine), not the real engine: math, objects, components and the frame loop.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates a small part of UnityEngine in plain C#: vector and color math, Object identity
    /// where destroyed objects compare equal to null, and GameObjects that hold components in a
    /// Transform tree. AddComponent registers active MonoBehaviours and sends Awake at once. Each
    /// Quadros.Rodar call advances Time, sends Start once and then Update to live, enabled
    /// behaviours, and finally calls the camera's end-of-frame hook. Messages are found by
    /// reflection and cached per type and name.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly Vector3 zero = new(0, 0, 0);
        public static readonly Vector3 one = new(1, 1, 1);
        public static readonly Vector3 up = new(0, 1, 0);
        public static readonly Vector3 forward = new(0, 0, 1);
        /// <summary>
        /// Any index other than 0 or 1 yields z, and the indexer is read-only, whereas Unity throws
        /// IndexOutOfRangeException outside 0 to 2 and also allows setting.
        /// </summary>
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)System.Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-6f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new(a.x / f, a.y / f, a.z / f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static readonly Color white = new(1, 1, 1);
        public static readonly Color yellow = new(1, 0.92f, 0.016f);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        static byte Byte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp(f, 0f, 1f) * 255f);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => System.Math.Abs(f);
        public static float Pow(float f, float p) => (float)System.Math.Pow(f, p);
        public static float Sqrt(float f) => (float)System.Math.Sqrt(f);
        public static float Tan(float f) => (float)System.Math.Tan(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float f) => (int)System.Math.Round(f, System.MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)System.Math.Floor(f);
        public const float Deg2Rad = (float)(System.Math.PI / 180.0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
    }

    /// <summary>Uma caixa alinhada aos eixos, em coordenadas do mundo.</summary>
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Object
    {
        static int proximoId;
        readonly int id = ++proximoId;
        internal bool destruido;
        string nome = "";
        public virtual string name { get => nome; set => nome = value; }
        public int GetInstanceID() => id;

        static bool Vivo(Object o) => o is not null && !o.destruido;
        public static bool operator ==(Object a, Object b) => Vivo(a) || Vivo(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Vivo(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once here, including OnDestroy and removal from the frame loop,
        /// while Unity defers Destroy to the end of the current frame and sends OnDisable first.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Vivo(o)) return;
            if (o is GameObject go)
            {
                foreach (var filho in go.transform.filhos.ToList()) Destroy(filho.gameObject);
                foreach (var c in go.componentes.ToList()) Destroy(c);
            }
            else if (o is Component c)
            {
                Quadros.Mensagem(c, "OnDestroy");
                c.gameObject.componentes.Remove(c);
                Quadros.Vivos.Remove(c as MonoBehaviour);
            }
            o.destruido = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> componentes = new();
        bool ativo = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject", params System.Type[] tipos)
        {
            this.name = name;
            transform = tipos.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Ligar(transform);
            foreach (var t in tipos.Where(t => t != typeof(RectTransform))) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => ativo;
        public bool activeInHierarchy => ativo && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only a flag changes here, with no OnEnable or OnDisable, unlike Unity. Behaviours added
        /// while the object was inactive never receive Awake or join the frame loop later.
        /// </summary>
        public void SetActive(bool valor) => ativo = valor;

        void Ligar(Component c)
        {
            c.gameObject = this;
            componentes.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(System.Type tipo)
        {
            var c = (Component)System.Activator.CreateInstance(tipo, true);
            Ligar(c);
            if (c is MonoBehaviour m && activeInHierarchy)
            {
                Quadros.Vivos.Add(m);
                Quadros.Mensagem(c, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() => componentes.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// Inactive objects are searched too, whereas Unity's GetComponentInParent and
        /// GetComponentsInChildren skip inactive objects by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var lista = new List<T>(gameObject.componentes.OfType<T>());
            foreach (var filho in transform.filhos) lista.AddRange(filho.GetComponentsInChildren<T>());
            return lista.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> filhos = new();
        public Vector3 position;
        /// <summary>Para onde o objeto olha (a rotação do stand-in é só esta direção).</summary>
        public Vector3 forward = Vector3.forward;
        public Transform parent { get; private set; }

        public void SetParent(Transform pai)
        {
            parent?.filhos.Remove(this);
            parent = pai;
            pai?.filhos.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool comecou;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>O laço de quadros do stand-in: Start, Update, o fim do quadro e a saída.</summary>
    public static class Quadros
    {
        internal static readonly List<MonoBehaviour> Vivos = new();
        static readonly Dictionary<(System.Type, string), MethodInfo> Metodos = new();

        internal static void Mensagem(Component c, string nome)
        {
            var chave = (c.GetType(), nome);
            if (!Metodos.TryGetValue(chave, out var m))
            {
                for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(nome, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                Metodos[chave] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { System.Console.Error.WriteLine($"{c.GetType().Name}.{nome}: {e.InnerException}"); }
        }

        /// <summary>Um quadro: o tempo anda dt, cada MonoBehaviour vivo recebe Update, e o fim do quadro roda.</summary>
        public static void Rodar(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var m in Vivos.ToList())
            {
                if (!m || !m.enabled || !m.gameObject.activeInHierarchy) continue;
                if (!m.comecou)
                {
                    m.comecou = true;
                    Mensagem(m, "Start");
                }
                Mensagem(m, "Update");
            }
            Camera.FimDoQuadro();
        }

        /// <summary>OnApplicationQuit em cada MonoBehaviour vivo, como o jogo ao sair.</summary>
        public static void Sair()
        {
            foreach (var m in Vivos.ToList()) Mensagem(m, "OnApplicationQuit");
        }
    }
}
