using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System.Drawing;
using GKFreekickMaster;
using UI = GTA.UI;


public class Main : Script
{
    private List<Prop> createdBalls;
    private List<Ped> createdGoalkeepers;
    private List<Prop> createdGoals;

    // Constantes para modelos y configuración
    private const string BALL_MODEL = "p_ld_soc_ball_01";
    private const string GOAL_POST_MODEL = "prop_goal_posts_01";

    private Ped goalkeeper;

    private bool modStarted = false;
    private System.Random random = new System.Random();
    private float chargeTime = 0f;
    private bool isCharging = false;
    private bool hasball = false;
    private Goal mainGoal;
    private Vector3 initialPosition;
    private bool showZones = false;

    // Clase auxiliar para mantener la trayectoria de la pelota
    private class ShotAnalysis
    {
        public float Speed { get; set; }
        public float Height { get; set; }
        public float Distance { get; set; }
        public bool IsOnTarget { get; set; }
        public Vector3 PredictedGoalPosition { get; set; }
        public SaveType RecommendedSave { get; set; }
    }

    /// <summary>
    /// Subtitles through here appear only while showInfo is on. Errors call ShowSubtitle directly
    /// and always show.
    /// </summary>
    private void ShowInfoMessage(string message, int duration = 1000)
    {
        if (showInfo)
        {
            UI.Screen.ShowSubtitle(message, duration);
        }
    }

    // Método público para cambiar la visibilidad
    public void ToggleInfoVisibility()
    {
        showInfo = !showInfo;
        // Mostrar confirmación visual
        UI.Screen.ShowSubtitle($"Información {(showInfo ? "activada" : "desactivada")}", 1000);
    }

    private FootballMenu _menu;
    private DateTime lastThrowTime = DateTime.MinValue;

    private List<Blip> createdBlips = new List<Blip>();
    private bool showInfo = false; // Campo para controlar la visibilidad

    // Métodos para control desde el menú
    public void ToggleZonesVisibility()
    {
        showZones = !showZones;
        UI.Screen.ShowSubtitle($"Zonas {(showZones ? "activadas" : "desactivadas")}", 1000);
    }

    public bool IsModStarted()
    {
        return modStarted;
    }

    /// <summary>
    /// Kicks the ball within 3 m of the player along the player's facing. height replaces the Z of
    /// the forward vector before scaling by power.
    /// </summary>
    public void PerformPass(float power, float height)
    {
        Prop ClosestBall = World.GetClosestProp(Game.Player.Character.Position, 3.0f, new Model(BALL_MODEL));
        if (ClosestBall != null)
        {
            // Animación de patada
            Game.Player.Character.Task.PlayAnimation("melee@unarmed@streamed_core",
                "kick_close_a", 8.0f, -1, AnimationFlags.None);
            // The 200 ms wait lets the kick animation start before the impulse.
            Script.Wait(200);

            // Aplicar fuerza en la dirección que mira el jugador
            Vector3 force = Game.Player.Character.ForwardVector;
            force.Z = height;

            ClosestBall.ApplyForce(force * power, new Vector3(), 
                ForceType.MaxForceRot2);
            
            // Aplicar efectos de la pelota
            ApplyBallEffect(ClosestBall, power);
        }
    }

    /// <summary>
    /// The menu's tick is added after OnTick, so it runs after the game logic each frame.
    /// </summary>
    public Main()
    {
        Tick += OnTick;
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        Aborted += (sender, e) => CleanupResources();
        
        createdBalls = new List<Prop>();
        createdGoalkeepers = new List<Ped>();
        createdGoals = new List<Prop>();
        previousBallPositions = new List<Vector3>();
        
        _menu = new FootballMenu(this);
        Tick += _menu.OnTick;
    }

    private void CleanupResources()
    {
        try
        {
            Tick -= OnTick;
            KeyDown -= OnKeyDown;
            KeyUp -= OnKeyUp;
            
            if (_menu != null)
            {
                Tick -= _menu.OnTick;
            }
            
            CleanupMod();
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error en limpieza: " + ex.Message, 1000);
        }
    }

    /// <summary>
    /// The goal must be set up before the keeper, because the keeper's spot is derived from
    /// mainGoal. On either failure it returns with modStarted still false.
    /// </summary>
    public void StartMod()
    {
        try
        {
            // Clears any previous goal, keeper, balls and blips so repeated starts do not stack
            // entities.
            CleanupMod();
            Script.Wait(200); // Dar tiempo para limpiar recursos

            // Configurar portería con verificación
            SetupGoal();
            if (mainGoal == null)
            {
                UI.Screen.ShowSubtitle("Error: No se pudo configurar la portería", 2000);
                return;
            }
            Script.Wait(100);

            // Configurar portero con verificación
            SetupGoalkeeper();
            if (goalkeeper == null || !goalkeeper.Exists())
            {
                UI.Screen.ShowSubtitle("Error: No se pudo configurar el portero", 2000);
                return;
            }

            // Inicializar variables del mod
            previousBallPositions = new List<Vector3>();
            hasball = false;
            modStarted = true;
            showZones = false; // Siempre iniciar con las zonas ocultas
            chargeTime = 0f;
            isCharging = false;
            lastThrowTime = DateTime.MinValue;

            UI.Screen.ShowSubtitle("Mod iniciado correctamente", 1000);
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error al iniciar el mod: " + ex.Message, 2000);
            CleanupMod();
        }
    }

    private bool IsEntityValid(Entity entity)
    {
        return entity != null && entity.Exists() && entity.Handle != 0;
    }

    private void SafeDeleteEntity(Entity entity)
    {
        try
        {
            if (IsEntityValid(entity))
            {
                entity.Delete();
            }
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error al eliminar entidad: " + ex.Message, 1000);
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        if (goalkeeper != null && goalkeeper.Exists())
        {
            // Mostrar tiempo de carga
            if (isCharging)
            {
                // Charge grows by real frame time, so 0.5 s held shows 50%. The display and the
                // shot both cap at 100% after 1 s.
                chargeTime += Game.LastFrameTime;
                UI.Screen.ShowSubtitle($"Fuerza: {Math.Min(chargeTime * 100, 100):F0}%", 2500);
            }
            
            HandleGoalkeeperBehavior();
            
            // Dibujar área de la portería
            if (mainGoal != null)
            {
                mainGoal.DrawArea(showZones);
                
                // Dibujar zonas del portero
                if (showZones)
                {
                    DrawGoalkeeperZones();
                }
            }

            // Obtener la pelota más cercana
            Prop ball = World.GetClosestProp(Game.Player.Character.Position, REACTION_DISTANCE, new Model(BALL_MODEL));
            if (ball != null && ball.Exists())
            {
                UpdateBallPhysics(ball);
                // Actualizar historial de posiciones con la pelota actual
                UpdateBallPositionHistory(ball);
            }

            // Animación idle pendiente tras el retorno
            if (DateTime.Now >= idleAnimationTime)
            {
                idleAnimationTime = DateTime.MaxValue;
                goalkeeper.Task.PlayAnimation("mini@triathlon", "idle_d", 8.0f, -1, AnimationFlags.Loop);
            }

            // Verificar si el portero necesita volver
            UpdateGoalkeeperReturn();
        }
    }

    /// <summary>
    /// Draws a rectangle centred on the goal, extending ±depth along the goal's facing and ±width/2
    /// across it, so the drawn depth is 2 × depth.
    /// </summary>
    private void DrawZone(float depth, float width, System.Drawing.Color color)
    {
        Vector3 goalPos = mainGoal.Position;
        float angle = mainGoal.Rotation * (float)Math.PI / 180f;
        
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);

        // Puntos centrales de cada lado de la zona
        Vector3 leftBackPoint = goalPos + new Vector3(
            -(width/2) * cos - (-depth) * sin,
            -(width/2) * sin + (-depth) * cos,
            0
        );

        Vector3 rightBackPoint = goalPos + new Vector3(
            (width/2) * cos - (-depth) * sin,
            (width/2) * sin + (-depth) * cos,
            0
        );

        Vector3 leftFrontPoint = goalPos + new Vector3(
            -(width/2) * cos - depth * sin,
            -(width/2) * sin + depth * cos,
            0
        );

        Vector3 rightFrontPoint = goalPos + new Vector3(
            (width/2) * cos - depth * sin,
            (width/2) * sin + depth * cos,
            0
        );

        // Dibujar solo los bordes
        World.DrawLine(leftBackPoint, rightBackPoint, color);    // Línea trasera
        World.DrawLine(leftFrontPoint, rightFrontPoint, color);  // Línea frontal
        World.DrawLine(leftBackPoint, leftFrontPoint, color);    // Línea izquierda
        World.DrawLine(rightBackPoint, rightFrontPoint, color);  // Línea derecha
    }

    private void DrawGoalkeeperZones()
    {
        if (!showZones) return;

        if (mainGoal != null)
        {
            // Zona crítica - 24m ancho x 10m profundidad
            float criticalWidth = 24f;
            float criticalDepth = 10f;
            DrawZone(criticalDepth, criticalWidth, System.Drawing.Color.Green);

            // Zona de reacción (media) - 15.5m ancho x 5m profundidad
            float reactionWidth = 15.5f;
            float reactionDepth = 5f;
            DrawZone(reactionDepth, reactionWidth, System.Drawing.Color.Yellow);

            // Zona de anticipación - 12m ancho x 3m profundidad
            float anticipationWidth = 12f;
            float anticipationDepth = 3f;
            DrawZone(anticipationDepth, anticipationWidth, System.Drawing.Color.Red);
        }
    }

    /// <summary>
    /// Critical zone: 3 m deep in front of the goal and 7.2 m wide, i.e. ±3.6 m laterally.
    /// </summary>
    private bool IsInCriticalZone(Vector3 position)
    {
        return IsInZone(position, CRITICAL_ZONE_DEPTH, KEEPER_SIDE_FREEDOM);
    }

    private bool IsInReactionZone(Vector3 position)
    {
        return IsInZone(position, REACTION_ZONE_DEPTH, 9.6f);
    }

    private bool IsInAnticipationZone(Vector3 position)
    {
        return IsInZone(position, ANTICIPATION_ZONE_DEPTH, 12f);
    }

    /// <summary>
    /// Projects onto the goal's own axes. Only points in front of the goal (depth &gt; 0) and
    /// strictly inside depth and width/2 count.
    /// </summary>
    private bool IsInZone(Vector3 position, float depth, float width)
    {
        if (mainGoal == null) return false;

        Vector3 relativePos = position - mainGoal.Position;
        float goalAngle = mainGoal.Rotation * (float)Math.PI / 180f;
        
        // Vector perpendicular a la portería (profundidad)
        Vector3 depthVector = new Vector3(
            -(float)Math.Sin(goalAngle),
            (float)Math.Cos(goalAngle),
            0
        );
        
        // Vector en la dirección del ancho de la portería
        Vector3 lateralVector = Vector3.Cross(depthVector, Vector3.WorldUp);
        
        // Proyectar la posición en estos vectores
        float lateralDist = Vector3.Dot(relativePos, lateralVector);
        float depthDist = Vector3.Dot(relativePos, depthVector);

        // Debug en pantalla
        ShowInfoMessage(
            $"Lateral Distance: {lateralDist:F2}\n" +
            $"Depth Distance: {depthDist:F2}\n" +
            $"Width Check: {Math.Abs(lateralDist) < (width/2)}\n" +
            $"Depth Check: {depthDist > 0 && depthDist < depth}", 1000);
        
        // Verificar si está dentro de los límites de ancho y profundidad
        return Math.Abs(lateralDist) < (width / 2) && 
               depthDist > 0 &&           // Asegura que esté en el lado frontal de la portería
               depthDist < depth;         // Verifica que esté dentro de la profundidad de la zona
    }

    /// <summary>
    /// Places the goal 15 m in front of the player and turns it 180° so it faces back toward the
    /// player.
    /// </summary>
    private void SetupGoal()
    {
        // Posicionar la portería frente al jugador
        Vector3 goalPos = Game.Player.Character.Position + 
            (Game.Player.Character.ForwardVector * 15f);
        float goalRotation = Game.Player.Character.Heading + 180f;  // Orientada hacia el jugador

        mainGoal = new Goal(goalPos, goalRotation);
    }

    /// <summary>
    /// Box in the goal's own axes: 2 m either side of the goal, from 3.33 m in front of it to
    /// 1.67 m behind. Example: a goal at Y 100 facing south spans Y 96.67–101.67.
    /// </summary>
    private bool IsInGoalArea(Vector3 position)
    {
        // Área alargada junto a la portería
        float width = 4f;     // Ancho de 4 metros
        float length = 5f;    // Largo de 5 metros
        
        // Girar la posición alrededor de la portería como si esta mirara al sur
        float angle = (180f - mainGoal.Rotation) * (float)Math.PI / 180f;
        Vector3 offset = position - mainGoal.Position;
        position = mainGoal.Position + new Vector3(
            offset.X * (float)Math.Cos(angle) - offset.Y * (float)Math.Sin(angle),
            offset.X * (float)Math.Sin(angle) + offset.Y * (float)Math.Cos(angle),
            0);
        
        // Verificar si la posición está dentro del área
        float minX = mainGoal.Position.X - (width / 2);
        float maxX = mainGoal.Position.X + (width / 2);
        float minY = mainGoal.Position.Y - (length * 2 / 3);
        float maxY = mainGoal.Position.Y + (length / 3);
        
        return position.X >= minX && position.X <= maxX && 
               position.Y >= minY && position.Y <= maxY;
    }

    /// <summary>
    /// Spawns the keeper 2 m past the goal along the player's facing, 17 m from the player, and
    /// stores that spot as initialPosition for every return.
    /// </summary>
    private void SetupGoalkeeper()
    {
        if (mainGoal == null) return;

        // Calcular posición del portero respecto a la portería
        Vector3 goalDirection = Game.Player.Character.ForwardVector;
        Vector3 gkPosition = mainGoal.Position - (goalDirection * -2f);
        initialPosition = gkPosition;  // Guardar posición inicial

        Model pedModel = new Model("A_M_Y_RoadCyc_01");
        // If the model does not load within 500 ms, no keeper is created and StartMod reports the
        // failure.
        if (pedModel.IsLoaded || pedModel.Request(500))
        {
            goalkeeper = World.CreatePed(pedModel, gkPosition, 0f);
            ConfigureGoalkeeper();
            
            // Añadir blip rotatorio para el portero
            Blip goalkeeperBlip = Function.Call<Blip>(Hash.ADD_BLIP_FOR_ENTITY, goalkeeper.Handle);
            // Alpha 0 hides the blip icon and leaves only the cone visible.
            Function.Call(Hash.SET_BLIP_SPRITE, goalkeeperBlip.Handle, 1);
            Function.Call(Hash.SET_BLIP_ALPHA, goalkeeperBlip.Handle, 0);
            Function.Call(Hash.SET_BLIP_SCALE, goalkeeperBlip.Handle, 0.8f);
            Function.Call(Hash.SET_BLIP_SHOW_CONE, goalkeeperBlip.Handle, true);
            createdBlips.Add(goalkeeperBlip);

            // Orientar hacia el jugador
            Vector3 playerDirection = Game.Player.Character.Position - goalkeeper.Position;
            float heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, 
                playerDirection.X, playerDirection.Y);
            goalkeeper.Heading = heading;
            
            goalkeeper.Task.PlayAnimation("mini@triathlon", "idle_d", 8.0f, -1, AnimationFlags.Loop);
        }
    }

    private void ConfigureGoalkeeper()
    {
        if (goalkeeper != null && goalkeeper.Exists())
        {
            goalkeeper.BlockPermanentEvents = true;
            goalkeeper.IsInvincible = true;
            goalkeeper.Task.StandStill(-1);
            
            // Configurar comportamiento del portero
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, goalkeeper.Handle, 1, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, goalkeeper.Handle, 3, true);
            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, goalkeeper.Handle, 2);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, goalkeeper.Handle, 100);
            Function.Call(Hash.SET_PED_COMBAT_RANGE, goalkeeper.Handle, 2);
            
            // Permitir movimiento natural
            Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, goalkeeper.Handle, "MOVE_M@BRAVE@", 0.25f);
        }
    }
    private List<Vector3> previousBallPositions;
    private const int POSITION_HISTORY_SIZE = 10;

    private void UpdateBallPositionHistory(Prop ball)
    {
        previousBallPositions.Add(ball.Position);
        if (previousBallPositions.Count > POSITION_HISTORY_SIZE)
        {
            previousBallPositions.RemoveAt(0);
        }
    }

    /// <summary>
    /// Caps the speed at 50 m/s and applies a small quadratic drag plus a visual spin. Balls under
    /// 0.1 m/s are left alone.
    /// </summary>
    private void UpdateBallPhysics(Prop ball)
    {
        try
        {
            if (ball == null || !ball.Exists()) return;

            Vector3 ballVelocity = ball.Velocity;
            float speed = ballVelocity.Length();

            if (speed > 0.1f)
            {
                // Limitar velocidad máxima
                if (speed > 50.0f)
                {
                    ballVelocity = ballVelocity.Normalized * 50.0f;
                    ball.Velocity = ballVelocity;
                }

                // Simular rozamiento del aire
                float dragCoefficient = 0.35f; // Balón de fútbol
                float crossSection = 1.0f; // Área de sección transversal
                float airDensity = 0.03f; // Densidad del aire reducida para mejor control

                // Calcular fuerza de arrastre
                float dragForce = 0.5f * dragCoefficient * crossSection * airDensity * speed * speed;
                Vector3 dragVector = -ballVelocity.Normalized * dragForce;
                
                // Aplicar fuerza de rozamiento de forma más controlada
                SafeApplyBallForce(ball, dragVector * Math.Min(Game.LastFrameTime, 0.033f));
                
                // Efecto Magnus (si la pelota gira)
                if (speed > 1.0f) // Solo aplicar efecto Magnus si la pelota tiene suficiente velocidad
                {
                    Vector3 spin = Vector3.Cross(Vector3.WorldUp, ballVelocity.Normalized);
                    Vector3 currentRot = ball.Rotation;
                    // The spin adds speed × 0.1 per axis, and the lerp keeps 10% of it, so about
                    // speed × 0.01 per tick.
                    Vector3 targetRot = currentRot + (spin * speed * 0.1f);
                    
                    // Suavizar la rotación
                    ball.Rotation = Vector3.Lerp(currentRot, targetRot, 0.1f);
                }

                // Detección de colisiones con NPCs más suave
                HandleNPCCollisions(ball, speed);
            }
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error en física de pelota: " + ex.Message, 1000);
        }
    }

    /// <summary>
    /// Knocks down other peds within 0.8 m of the ball. The keeper and the player are excluded.
    /// </summary>
    private void HandleNPCCollisions(Prop ball, float speed)
    {
        float NPC_COLLISION_RADIUS = 0.8f;
        Ped[] nearbyPeds = World.GetNearbyPeds(ball.Position, NPC_COLLISION_RADIUS);
        
        foreach (Ped npc in nearbyPeds)
        {
            if (npc != goalkeeper && npc != Game.Player.Character && npc.Exists())
            {
                float npcDistance = npc.Position.DistanceTo(ball.Position);
                if (npcDistance < NPC_COLLISION_RADIUS)
                {
                    // Strength is 30% of the speed, capped at 2 from about 6.7 m/s.
                    float collisionStrength = Math.Min(speed * 0.3f, 2.0f);
                    Vector3 collisionDir = (npc.Position - ball.Position).Normalized;

                    // Reacción más natural del NPC
                    Function.Call(Hash.SET_PED_TO_RAGDOLL, npc.Handle,
                        400, 600, 0, true, true, false);

                    Function.Call(Hash.APPLY_FORCE_TO_ENTITY, npc.Handle,
                        1,
                        collisionDir.X * collisionStrength * 0.2f,
                        collisionDir.Y * collisionStrength * 0.2f,
                        collisionStrength * 0.15f,
                        0f, 0f, 0f,
                        0,
                        false,
                        true,
                        true,
                        true,
                        true);

                    // Atenuar velocidad de la pelota tras colisión
                    ball.Velocity *= 0.95f;
                }
            }
        }
    }

    private void MakeGoalkeeperLookAt(Vector3 targetPosition)
    {
        if (goalkeeper != null && goalkeeper.Exists())
        {
            Vector3 direction = targetPosition - goalkeeper.Position;
            float heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, 
                direction.X, direction.Y);
            goalkeeper.Heading = heading;

            // También ajustar inclinación para seguir mejor
            float verticalDistance = targetPosition.Z - goalkeeper.Position.Z;
            if (verticalDistance > 0.5f)
            {
                goalkeeper.Task.LookAt(targetPosition, 100);
            }
        }
    }

    private struct TrajectoryPoint
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Time;
    }

    /// <summary>
    /// Explicit Euler steps of 0.1 s, at most 10, so at most 1 s ahead. Time holds i × 0.1 while
    /// Position is already advanced one step.
    /// </summary>
    private List<TrajectoryPoint> PredictBallTrajectory(Prop ball)
    {
        List<TrajectoryPoint> trajectory = new List<TrajectoryPoint>();
        Vector3 position = ball.Position;
        Vector3 velocity = ball.Velocity;
        
        float timeStep = 0.1f;      // 100ms por paso
        Vector3 gravity = new Vector3(0, 0, -9.81f);
        float mass = 1.0f;          // Masa del balón en kg
        
        // Predecir hasta 10 pasos o hasta que la pelota toque el suelo
        for (int i = 0; i < TRAJECTORY_PREDICTION_STEPS; i++)
        {
            float t = i * timeStep;
            
            // Añadir resistencia del aire
            Vector3 dragForce = -velocity.Normalized * 
                velocity.Length() * velocity.Length() * 0.47f * 0.5f;
            Vector3 acceleration = gravity + (dragForce / mass);
            
            // Actualizar velocidad y posición
            velocity += acceleration * timeStep;
            position += velocity * timeStep;
            
            trajectory.Add(new TrajectoryPoint
            {
                Position = position,
                Velocity = velocity,
                Time = t
            });
            
            // Si la pelota está por debajo del suelo, terminar
            if (position.Z <= 0.1f)
                break;
        }
        
        return trajectory;
    }

    /// <summary>
    /// Builds a ShotAnalysis from the predicted path. Height is the ball's world Z, not height
    /// above the keeper.
    /// </summary>
    private ShotAnalysis AnalyzeShot(Prop ball)
    {
        List<TrajectoryPoint> trajectory = PredictBallTrajectory(ball);
        ShotAnalysis analysis = new ShotAnalysis();
        
        analysis.Speed = ball.Velocity.Length();
        analysis.Height = ball.Position.Z;
        analysis.Distance = Vector3.Distance(ball.Position, goalkeeper.Position);
        
        // Analizar la trayectoria predicha
        if (trajectory.Any())
        {
            var finalPoint = trajectory.Last();
            // Only the last predicted point is tested, i.e. the ball 1 s ahead or where it first
            // dropped below Z 0.1.
            analysis.IsOnTarget = IsPointInGoal(finalPoint.Position);
            analysis.PredictedGoalPosition = finalPoint.Position;
        }
        
        // Determinar el mejor tipo de parada según la trayectoria
        analysis.RecommendedSave = DetermineBestSaveType(analysis, trajectory);
        
        return analysis;
    }

    /// <summary>
    /// Axis-aligned test: X within half the goal width (1.75 m), Y within 1 m and Z below 2.4. The
    /// goal's rotation is not used.
    /// </summary>
    private bool IsPointInGoal(Vector3 position)
    {
        if (mainGoal == null) return false;
        
        float goalWidth = mainGoal.Width / 2;
        Vector3 goalPos = mainGoal.Position;
        
        bool withinWidth = Math.Abs(position.X - goalPos.X) < goalWidth;
        bool withinHeight = position.Z < mainGoal.Height;
        bool withinDepth = Math.Abs(position.Y - goalPos.Y) < 1.0f;
        
        return withinWidth && withinHeight && withinDepth;
    }

    /// <summary>
    /// Rules are checked in order, so closeness under 3 m overrides height and speed. Example:
    /// height 1 m at 25 m/s gives Dive, at 10 m/s gives Catch.
    /// </summary>
    private SaveType DetermineBestSaveType(ShotAnalysis analysis, List<TrajectoryPoint> trajectory)
    {
        // Lógica para determinar el mejor tipo de parada
        if (analysis.Distance < 3f)
            return SaveType.EmergencySlide;
            
        if (analysis.Height > 1.8f)
            return analysis.Speed > 15f ? SaveType.Punch : SaveType.Jump;
            
        if (analysis.Height > 0.5f)
            return analysis.Speed > 20f ? SaveType.Dive : SaveType.Catch;
            
        return analysis.Speed > 10f ? SaveType.Dive : SaveType.Stand;
    }

    private enum SaveType
    {
        Stand,
        Dive,
        Jump,
        Punch,
        Catch,
        EmergencySlide
    }

    // Constantes para el comportamiento del portero
    private const float GOAL_AREA_WIDTH = 12f;
    private const float GOAL_AREA_DEPTH = 10f;
    private const float CRITICAL_ZONE_DEPTH = 3f;
    private const float KEEPER_BASE_DEPTH = 2.4f;
    private const float KEEPER_SIDE_FREEDOM = 7.2f;
    private const float REACTION_ZONE_DEPTH = 6f;
    private const float ANTICIPATION_ZONE_DEPTH = 10f;
    private const float RANDOM_MOVE_CHANCE = 0.02f;
    private const float DIVE_REACTION_TIME = 0.3f;
    private const int TRAJECTORY_PREDICTION_STEPS = 10;
    private const float MAX_PREDICTION_TIME = 1.0f;
    private const float REACTION_DISTANCE = 20.0f;      // Radio de detección
    private const float CATCH_DISTANCE = 2.5f;          // Distancia óptima para atrapar
    private const float RETURN_THRESHOLD = 5f;
    private const float THROW_COOLDOWN = 2f;
    private const float MAX_DIVE_DISTANCE = 4f;
    private const float GOALKEEPER_SPEED_MULTIPLIER = 1.5f;
    private const float PLAYER_SAFE_DISTANCE = 12f;
    // Timer para el tiempo de retorno
    private DateTime lastReturnTime = DateTime.MinValue;
    private bool isReturning = false;
    // Momento de la animación idle pendiente; OnTick la reproduce en el hilo del script
    private DateTime idleAnimationTime = DateTime.MaxValue;

    /// <summary>
    /// Runs every tick: picks the nearest ball within 20 m of the keeper, then runs one branch in
    /// priority order: critical zone, far idle ball, goal-bound shot, anticipation zone, default.
    /// The order decides which rule wins when a ball matches several.
    /// </summary>
    private void HandleGoalkeeperBehavior()
    {
        Prop ball = World.GetClosestProp(goalkeeper.Position, REACTION_DISTANCE, new Model(BALL_MODEL));
        
        if (ball != null && ball.Exists())
        {
            HandleBallPhysics(ball);

            Vector3 ballPos = ball.Position;
            Vector3 ballVel = ball.Velocity;
            float ballSpeed = ballVel.Length();
            float keeperToBall = goalkeeper.Position.DistanceTo(ballPos);
            float distanceToPlayer = Game.Player.Character.Position.DistanceTo(ballPos);

            // Determinar si la pelota va hacia la portería
            float goalAngle = mainGoal.Rotation * (float)Math.PI / 180f;
            Vector3 intoGoal = new Vector3((float)Math.Sin(goalAngle), -(float)Math.Cos(goalAngle), 0);
            bool isGoalBound = Vector3.Dot(ballVel.Normalized, intoGoal) > 0.3f;
            
            // Comprobar estados de zona
            bool inMainZone = IsInCriticalZone(ballPos) || IsInReactionZone(ballPos);
            bool inAnticipationZone = IsInAnticipationZone(ballPos);

            // Condiciones de movimiento
            bool shouldMove = inMainZone || distanceToPlayer > PLAYER_SAFE_DISTANCE;
            bool shouldApproach = ballSpeed < 1.0f;
            bool isBallMoving = ballSpeed > 1.0f;

            if ((isBallMoving || IsInCriticalZone(ballPos)) || IsInReactionZone(ballPos))
            {
                TrackBall(ball, isBallMoving);
            }

            if (IsInCriticalZone(ballPos))
            {
                // En zona crítica - priorizar atrapar o despejar la pelota
                if (distanceToPlayer > 6.0f)
                {
                    goalkeeper.Task.RunTo(ballPos, true, -1);
                    if (keeperToBall < 3.75f)
                    {
                        CatchBall(ball);
                    }
                }
                else
                {
                    // Si el jugador está cerca de la pelota, solo ajustar posición
                    AdjustPositionBasedOnBall(ballPos);
                }
            }
            else if (distanceToPlayer > 15f && shouldApproach && !hasball)
            {
                // Acercarse a recoger la pelota cuando está lejos del jugador y está parada
                goalkeeper.Task.RunTo(ballPos, true, -1);
                
                // Intentar recoger cuando la pelota esté cerca
                if (keeperToBall < CATCH_DISTANCE)
                {
                    CatchBall(ball);
                }
            }
            else if (ballSpeed > 1.0f && (isGoalBound || inMainZone))
            {
                // Predecir posición futura de la pelota
                Vector3 predictedPosition = PredictBallPosition(ball);
                // Time to react is the distance to the predicted point divided by the current
                // speed. Example: 8 m at 10 m/s gives 0.8 s.
                float timeToReact = Vector3.Distance(predictedPosition, goalkeeper.Position) / ballSpeed;
                
                // Verificar si el portero está dentro del área permitida
                if (IsInGoalArea(goalkeeper.Position))
                {
                    if ((timeToReact < 2f && keeperToBall < 10f) || inMainZone)
                    {
                        CatchBall(ball);
                    }
                    else if (keeperToBall < 7.5f)
                    {
                        MoveTowardsBall(ball);
                    }
                    else
                    {
                        AdjustPositionBasedOnBall(ballPos);
                    }
                }
                else
                {
                    // Si está fuera del área, volver a la posición inicial usando sistema centralizado
                    ReturnToPosition();
                    // Añadir animación de idle después del retorno
                    idleAnimationTime = DateTime.Now.AddMilliseconds(300); // Esperar a que termine el movimiento
                }
            }
            else if (inAnticipationZone)
            {
                // En zona de anticipación - preparación para saque desde lejos
                if (distanceToPlayer > 8.4f)
                {
                    // Mantener la propulsión para saques largos si la pelota se mueve hacia la portería
                    if ((isGoalBound || ballSpeed < 2.0f))
                    {
                        goalkeeper.Task.RunTo(ballPos, true, -1);
                        if (keeperToBall < 5.0f) // Añadir propulsión cuando la pelota se acerca
                        {
                            CatchBall(ball);
                        }
                    }
                    else
                    {
                        AdjustPositionBasedOnBall(ballPos);
                    }
                }
                else
                {
                    AdjustPositionBasedOnBall(ballPos);
                }
            }
            else
            {
                // Comportamiento normal - seguir la pelota cuando no está en zonas de alerta
                if (keeperToBall < REACTION_DISTANCE && (shouldMove || inMainZone))
                {
                    MoveTowardsBall(ball);
                    if (keeperToBall < CATCH_DISTANCE)
                    {
                        CatchBall(ball);
                    }
                }
                else
                {
                    AdjustPositionBasedOnBall(ballPos);
                }
            }

            // Si el jugador está tocando la pelota, moverla con él
            if (Game.Player.Character.IsTouching(ball))
            {
                MoveBallWithPlayer(ball);
            }
        }
        else
        {
            // Si no hay pelota cerca, comprobar si está fuera del área para retornar
            if (goalkeeper.Position.DistanceTo(initialPosition) > 10f)
            {
                ReturnToPosition();
            }
        }
    }

    /// <summary>
    /// A downward ball at or below world Z 0.5 has its vertical speed flipped at 80% strength. Z
    /// here is world height, not height above ground.
    /// </summary>
    private void HandleBallPhysics(Prop ball)
    {
        Vector3 velocity = ball.Velocity;
        Vector3 position = ball.Position;
        
        // Constantes de física
        float groundFriction = 0.8f;
        float deltaTime = 0.1f;
        
        // Aplicar friction con el suelo
        if (velocity.Z < 0 && position.Z <= 0.5f)
        {
            velocity.Z = -velocity.Z * groundFriction;  // Rebote con el suelo
        }
        
        // Rotar la pelota basada en su velocidad
        Vector3 rotation = ball.Rotation;
        // Rotation is advanced by velocity × 0.1 in degrees each call, independent of the real
        // frame time.
        rotation += velocity * deltaTime;
        ball.Rotation = rotation;
        
        // Actualizar velocidad
        ball.Velocity = velocity;
    }

    /// <summary>
    /// Overwrites the ball's velocity with the player's so it travels with the player while
    /// touching.
    /// </summary>
    private void MoveBallWithPlayer(Prop ball)
    {
        Vector3 playerVelocity = Game.Player.Character.Velocity;
        
        // Rotar la pelota con el movimiento
        float deltaTime = 0.1f;
        Vector3 rotation = ball.Rotation;
        rotation += playerVelocity * deltaTime;
        ball.Rotation = rotation;
        
        // Aplicar nueva velocidad
        ball.Velocity = playerVelocity;
    }

    /// <summary>
    /// Hands the held ball back toward the player, by hand or by foot. It does nothing unless
    /// hasball is set and both the ball and the keeper exist. Script.Wait blocks this script for
    /// roughly 1.1 to 2 s in all.
    /// </summary>
    private void DeliverBall(Prop ball, bool useHandPass)
    {
        try
        {
            if (!hasball || ball == null || !ball.Exists())
            {
                ShowInfoMessage("No hay pelota disponible para el pase", 1000);
                return;
            }

            if (goalkeeper == null || !goalkeeper.Exists() || Game.Player?.Character == null)
            {
                return;
            }

            MakeGoalkeeperLookAt(Game.Player.Character.Position);

            // Asegurar que la pelota se suelte correctamente
            if (Function.Call<bool>(Hash.IS_ENTITY_ATTACHED, ball.Handle))
            {
                Script.Wait(200);
                Function.Call(Hash.DETACH_ENTITY, ball.Handle, true, true);
            }

            float distance = goalkeeper.Position.DistanceTo(Game.Player.Character.Position);
            Vector3 direction = (Game.Player.Character.Position - goalkeeper.Position).Normalized;

            // Elegir aleatoriamente pase largo o corto
            System.Random rnd = new System.Random();
            bool isLongPass = rnd.Next(0, 2) == 1;
            float basePower;

            if (isLongPass)
            {
                // Pase largo - más potencia, más distancia
                basePower = rnd.Next(70, 101) + (distance * 2.5f);
                ShowInfoMessage("Pase Largo", 1000);
            }
            else
            {
                // Pase corto - menos potencia, más precisión
                basePower = rnd.Next(30, 51) + (distance * 1.5f);
                ShowInfoMessage("Pase Corto", 1000);
            }

            if (useHandPass)
            {
                goalkeeper.Task.PlayAnimation("anim@mp_snowball", "pickup_snowball", 8.0f, -1, AnimationFlags.None);
                Script.Wait(900);

                if (Function.Call<bool>(Hash.IS_ENTITY_ATTACHED, ball.Handle))
                {
                    Script.Wait(400);
                    Function.Call(Hash.DETACH_ENTITY, ball.Handle, true, true);
                }

                float handHeight;
                if (isLongPass)
                {
                    // Pase aéreo: lanzamiento más alto
                    handHeight = System.Math.Min(0.15f + (distance * 0.005f), 0.25f);
                }
                else
                {
                    // Pase a ras de suelo: lanzamiento más bajo
                    handHeight = 0.1f;
                }

                // Adaptar física del balón según tipo de pase
                direction.Z = handHeight;
                // Next(-5, 6) gives -5..5, so each horizontal component shifts by at most ±0.05.
                direction.X += rnd.Next(-5, 6) * 0.01f;
                direction.Y += rnd.Next(-5, 6) * 0.01f;

                // At 10 m a long hand pass gives min(114–150, 120), so 114–120. A short one gives
                // 54–78.
                float finalPower = System.Math.Min(basePower * 1.2f, 120f);
                Vector3 force = direction * finalPower;

                // The velocity is set first so the ball is already moving at half the power. The
                // impulse below then adds to it.
                ball.Velocity = direction * (finalPower * 0.5f);
                ball.ApplyForce(force, new Vector3(), ForceType.MaxForceRot2);

                // Si es pase aéreo, añadir rotación tipo balonmano
                if (isLongPass)
                {
                    Vector3 spin = Vector3.Cross(direction, Vector3.WorldUp) * (finalPower * 0.1f);
                    ball.ApplyForce(spin, new Vector3(), ForceType.MaxForceRot2);
                }
            }
            else
            {
                // Animación de patada
                goalkeeper.Task.PlayAnimation("melee@unarmed@streamed_core", 
                    "kick_close_a", 8.0f, -1, AnimationFlags.None);
                Script.Wait(900);

                // Asegurar que la pelota se suelte antes de aplicar la fuerza
                if (Function.Call<bool>(Hash.IS_ENTITY_ATTACHED, ball.Handle))
                {
                    Script.Wait(400);
                    Function.Call(Hash.DETACH_ENTITY, ball.Handle, true, true);
                }

                // Aplicar fuerza en la dirección hacia el jugador
                direction = (Game.Player.Character.Position - goalkeeper.Position).Normalized;
                
                // Ajustar altura según tipo de pase
                float kickHeight;
                if (isLongPass)
                {
                    // Pase largo: más alto con más variación
                    kickHeight = 0.12f + (distance * 0.003f);
                }
                else
                {
                    // Pase corto: más bajo y preciso
                    kickHeight = 0.08f;
                }
                
                direction.Z = kickHeight;
                
                // Añadir variación lateral
                Vector3 lateralDir = Vector3.Cross(direction, Vector3.WorldUp);
                float variation = rnd.Next(-5, 6) * 0.01f;
                direction += lateralDir * variation;
                direction = direction.Normalized;
                
                // The kick scales basePower by 1.5 under the same 120 cap. Any long pass at 10 m
                // or more therefore hits the cap (95 × 1.5 > 120).
                float power = System.Math.Min(basePower * 1.5f, 120f);
                Vector3 force = direction * power;

                // Aplicar la fuerza con reducción y efecto sobre la pelota
                ball.Velocity = new Vector3(force.X, force.Y, force.Z * 0.7f) * 0.4f;
                ball.ApplyForce(force, new Vector3(), ForceType.MaxForceRot2);

                // Efecto visual en el impacto (más intenso en pases largos)
                float impactPower = isLongPass ? 0.08f : 0.05f;
                Vector3 directionSpin = Vector3.Cross(direction, Vector3.WorldUp) * (power * impactPower);
                ball.ApplyForce(directionSpin, new Vector3(), ForceType.MaxForceRot2);
            }

            // Resetear estado
            hasball = false;
            goalkeeper.Task.StandStill(-1);
            lastThrowTime = DateTime.Now;
            
            // Forzar retorno a la posición inicial después del saque
            ReturnToPosition();
            
            // Reanudar animación idle
            goalkeeper.Task.PlayAnimation("mini@triathlon", "idle_d", 8.0f, -1, AnimationFlags.Loop);
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error en DeliverBall: " + ex.Message, 2000);
            hasball = false;
            if (goalkeeper != null && goalkeeper.Exists())
            {
                goalkeeper.Task.StandStill(-1);
            }
        }
    }

    /// <summary>
    /// Limits any push to 75 and the resulting speed to 100 m/s. An infinite position puts the ball
    /// back 1 m above the player, at rest.
    /// </summary>
    private void SafeApplyBallForce(Prop ball, Vector3 force)
    {
        try
        {
            if (ball != null && ball.Exists())
            {
                float maxForce = 75f;
                float forceMagnitude = force.Length();

                // Limitar la fuerza máxima
                if (forceMagnitude > maxForce)
                {
                    force = force.Normalized * maxForce;
                }

                // Aplicar fuerza
                ball.ApplyForce(force, new Vector3(), ForceType.MaxForceRot2);

                // Control adicional para evitar velocidades extremas
                Vector3 currentVelocity = ball.Velocity;
                float speed = currentVelocity.Length();

                if (speed > 100f)
                {
                    ball.Velocity = currentVelocity.Normalized * 100f;
                }

                // Verificar posición válida
                Vector3 pos = ball.Position;
                if (float.IsInfinity(pos.X) || float.IsInfinity(pos.Y) || float.IsInfinity(pos.Z))
                {
                    ball.Position = Game.Player.Character.Position + new Vector3(0, 0, 1);
                    ball.Velocity = Vector3.Zero;
                }
            }
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error al aplicar fuerza: " + ex.Message, 1000);
        }
    }

    // Variables para cachear posiciones
    private Vector3 lastPredictedPosition;
    private float lastPredictionTime;
    private const float PREDICTION_UPDATE_INTERVAL = 0.1f;

    private Vector3 PredictBallPosition(Prop ball)
    {
        // Reutilizar última predicción si fue calculada hace menos de 100ms
        if (Game.GameTime - lastPredictionTime < 100f)
        {
            return lastPredictedPosition;
        }

        Vector3 currentPos = ball.Position;
        Vector3 currentVel = ball.Velocity;
        Vector3 gravity = new Vector3(0, 0, -9.81f);
        
        // Predecir posición futura
        float predictionTime = 0.5f;

        // Suavizar la velocidad con el historial de posiciones
        if (previousBallPositions.Count >= 2)
        {
            Vector3 historyVelocity = (previousBallPositions[previousBallPositions.Count - 1] -
                previousBallPositions[previousBallPositions.Count - 2]) / Game.LastFrameTime;
            currentVel = (currentVel + historyVelocity) * 0.5f;
        }
        
        // Aplicar física simple
        Vector3 predictedPos = currentPos + 
            (currentVel * predictionTime) + 
            (0.5f * gravity * predictionTime * predictionTime);

        // Actualizar cache
        lastPredictedPosition = predictedPos;
        lastPredictionTime = Game.GameTime;

        return predictedPos;
    }

    /// <summary>
    /// Keeps the direction goal→prediction and clamps the length to 4 m. A prediction 10 m out
    /// gives a point 4 m out on the same line.
    /// </summary>
    private Vector3 CalculateInterceptPoint(Vector3 predictedPosition)
    {
        Vector3 goalPos = mainGoal.Position;
        Vector3 toBall = predictedPosition - goalPos;
        
        // Calcular punto de intercepción limitado al área de la portería
        float maxDistance = 4f; // Distancia máxima desde el centro de la portería
        float pointDistance = Math.Min(toBall.Length(), maxDistance);
        
        return goalPos + (toBall.Normalized * pointDistance);
    }

    /// <summary>
    /// Blocking save sequence: optional approach, a pose chosen by DetermineBestSaveType, then a
    /// catch or a parry when within 2.5 m.
    /// </summary>
    private void PerformSave(Prop ball, Vector3 predictedPosition)
    {
        try
        {
            TrackBall(ball, true);

            float ballSpeed = ball.Velocity.Length();
            Vector3 directionToBall = (predictedPosition - goalkeeper.Position).Normalized;
            float distance = goalkeeper.Position.DistanceTo(predictedPosition);
            float heightDiff = ball.Position.Z - goalkeeper.Position.Z;
            
            // Calcular tiempo necesario para alcanzar la pelota
            float reactionTime = distance / System.Math.Max(5f, ballSpeed);
            
            // Determinar si hace falta moverse hacia la pelota
            bool needsMoveTowards = reactionTime > 0.5f && distance > 3f;
            
            if (needsMoveTowards)
            {
                // Hacer que el portero se mueva hacia la trayectoria de la pelota
                Vector3 interceptPoint = predictedPosition - (directionToBall * 1.5f);
                goalkeeper.Task.RunTo(interceptPoint, true, -1);
                
                // Esperar un poco después de moverse hacia la pelota
                int moveDelay = System.Math.Min(500, (int)(distance * 50));
                Script.Wait(moveDelay);
                
                // Recalcular distancia y dirección después de moverse
                distance = goalkeeper.Position.DistanceTo(ball.Position);
                directionToBall = (ball.Position - goalkeeper.Position).Normalized;
            }

            // Verificar si la pelota está cerca para realizar la atrapada
            if (distance < 15f)  // Aumentar el rango máximo para parar
            {
                // Mover al portero en línea recta hacia donde va a ir la pelota
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, goalkeeper.Handle, 
                    predictedPosition.X, predictedPosition.Y, 
                    predictedPosition.Z, 2.0f, -1, 0f, 0.1f);

                // Determinar dirección
                bool isLeftSave = directionToBall.X < -0.3f;
                bool isRightSave = directionToBall.X > 0.3f;

                // Determinar el tipo de parada basado en la velocidad y altura de la pelota
                bool isHighBall = heightDiff > 1.5f;
                // The trajectory argument is null here. DetermineBestSaveType reads only the
                // analysis, and Height here is relative to the keeper, not a world Z.
                SaveType saveType = DetermineBestSaveType(
                    new ShotAnalysis { Speed = ballSpeed, Height = heightDiff, Distance = distance },
                    null);

                // Animaciones según el tipo de parada
                switch(saveType)
                {
                    case SaveType.Dive:
                        if (isLeftSave || isRightSave)
                        {
                            goalkeeper.Task.PlayAnimation("melee@unarmed@streamed_core", 
                                "ground_attack_on_spot", 8.0f, 500, AnimationFlags.AllowRotation);

                            // Mirar hacia la dirección correcta
                            if (isRightSave)
                                goalkeeper.Heading += 180f;

                            Script.Wait(300);
                        }
                        break;

                    case SaveType.Jump:
                        // Saltar si la pelota está alta
                        if (isHighBall)
                        {
                            goalkeeper.Task.PlayAnimation("move_jump", 
                                "jump_launch_run", 8.0f, 500, AnimationFlags.AllowRotation);
                            Script.Wait(300);
                        }
                        break;

                    case SaveType.Punch:
                        goalkeeper.Task.PlayAnimation("melee@unarmed@streamed_core", 
                            "strike_bowling_swing", 8.0f, 400, AnimationFlags.AllowRotation);
                        Script.Wait(300);
                        break;

                    case SaveType.EmergencySlide:
                        goalkeeper.Task.PlayAnimation("move_crouch_proto", 
                            "idle_intro", 8.0f, 400, AnimationFlags.AllowRotation);
                        Script.Wait(300);
                        break;
                }

                // Efecto visual mejorado para la atrapada        
                if (distance < CATCH_DISTANCE)  // Aumentar distancia de captura para facilitarla
                {
                    // Verificar cooldown antes de atrapar
                    if (!hasball && (DateTime.Now - lastThrowTime).TotalSeconds > THROW_COOLDOWN)
                    {
                        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, goalkeeper.Handle);

                        // Efectos de parada
                        Function.Call(Hash.SHAKE_GAMEPLAY_CAM, "SMALL_EXPLOSION_SHAKE", 0.2f);
                        
                        // Añadir efecto de fricción/resistencia al detener pelota rápida
                        if (ballSpeed > 15f)
                        {
                            goalkeeper.Task.PlayAnimation("missfam1_yachtbattleincar01",
                                "franklinonbonnet_yachtjump_fail", 8.0f, -1, AnimationFlags.None);
                            Script.Wait(500);
                            
                            // Pelota rebota pero pierde mucha energía
                            Vector3 reboundDir = (ball.Position - goalkeeper.Position).Normalized;
                            ball.ApplyForce(reboundDir * ballSpeed * 0.5f, new Vector3(), ForceType.MaxForceRot2);
                            
                            // Verificar si el jugador está cerca para distribuir
                            float playerDistance = Game.Player.Character.Position.DistanceTo(ball.Position);
                            if (playerDistance > 15f) // Si el jugador está lejos
                            {
                                // Volver a atrapar la pelota
                                Script.Wait(1000);
                                goalkeeper.Task.RunTo(ball.Position, true, -1);
                            }
                            else
                            {
                                // Volver a la posición original
                                ReturnToPosition();
                            }
                        }
                        else
                        {
                            // Atrapar la pelota normalmente
                            goalkeeper.Task.PlayAnimation("missmic4", 
                                "catch", 8.0f, -1, AnimationFlags.None);
                            Script.Wait(500);
                            
                            // Usar una posición más controlada para sostener la pelota
                            int boneIndex = 60;
                            
                            // Adjuntar con opciones precisas que no afecten la velocidad/dirección
                            Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY,
                                ball.Handle,
                                goalkeeper.Handle,
                                boneIndex,
                                0f, 0.4f, 0.1f,
                                0f, 0f, 0f,
                                true,
                                true,
                                false,
                                true,
                                2,
                                true);

                            hasball = true;

                            // Añadir variabilidad en el tiempo para que no sea tan predecible
                            var rnd = new System.Random();
                            // Next's upper bound is exclusive, so the hold lasts 1500–2999 ms. The
                            // shown seconds are integer-divided, giving 1 or 2.
                            int holdTime = rnd.Next(1500, 3000); // Entre 1.5 y 3 segundos
                            
                            // Mostrar en pantalla el tiempo que sostendrá la pelota
                            goalkeeper.Task.PlayAnimation("mini@triathlon", "idle_d", 8.0f, -1, AnimationFlags.Loop);                            
                            ShowInfoMessage($"Sosteniendo el balón: {holdTime/1000} segundos", holdTime);
                            
                            // Usar Wait síncrono en lugar de Task.Run para evitar problemas de contexto
                            Script.Wait(holdTime);

                            // Realizar el saque aleatoriamente a la mano o con el pie
                            bool useHandPass = rnd.Next(0, 2) == 0;
                            DeliverBall(ball, useHandPass);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error en PerformSave: " + ex.Message, 2000);
            if (goalkeeper != null && goalkeeper.Exists())
            {
                ReturnToPosition();
            }
        }
    }

    /// <summary>
    /// Turns the keeper toward the ball. For a moving ball it turns only when the ball is in the
    /// critical or reaction zone, to avoid constant spinning.
    /// </summary>
    private void TrackBall(Prop ball, bool isMoving)
    {
        if (ball == null || !ball.Exists() || goalkeeper == null || !goalkeeper.Exists()) return;

        Vector3 ballPos = ball.Position;
        Vector3 keeperPos = goalkeeper.Position;
        
        // Calcular dirección base hacia la pelota
        Vector3 toBall = ballPos - keeperPos;
        float targetHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toBall.X, toBall.Y);
        
        if (isMoving)
        {
            // Mirar hacia la pelota cuando se mueve
            goalkeeper.Task.LookAt(ball, 100);
            // Solo girar si la pelota está en zonas principales
            if (IsInCriticalZone(ballPos) || IsInReactionZone(ballPos))
            {
                goalkeeper.Heading = targetHeading;
            }
        }
        else
        {
            goalkeeper.Heading = targetHeading;
        }
        
        // Solo mirar hacia arriba si la pelota está alta
        float verticalDiff = ballPos.Z - keeperPos.Z;
        // Above 1.5 m over the keeper, the look-at target is raised a further metre.
        if (verticalDiff > 1.5f)
        {
            Function.Call(Hash.TASK_LOOK_AT_COORD, goalkeeper.Handle, 
                ballPos.X, ballPos.Y, ballPos.Z + 1.0f, 100, 0, 2);
        }
    }

    private void MoveTowardsBall(Prop ball)
    {
        Vector3 ballPos = ball.Position;
        goalkeeper.Task.RunTo(ballPos, true, -1);
    }

    /// <summary>
    /// Sends the keeper straight to initialPosition and marks isReturning. UpdateGoalkeeperReturn
    /// turns it to face the player 5 s later.
    /// </summary>
    private void ReturnToPosition()
    {
        try
        {
            if (goalkeeper != null && goalkeeper.Exists())
            {
                Vector3 returnPos = initialPosition;
                
                // Calcular la dirección hacia el jugador para orientar al portero
                Vector3 playerDirection = Game.Player.Character.Position - goalkeeper.Position;
                float playerHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, playerDirection.X, playerDirection.Y);
                
                // Mover al portero a la posición inicial con orientación hacia el jugador
                Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, goalkeeper.Handle, 
                    returnPos.X, returnPos.Y, returnPos.Z, 1.0f, -1, playerHeading, 0.1f);
                
                ShowInfoMessage($"Retornando a posición inicial: {returnPos}", 1000);
                
                // Actualizar estado y timer
                lastReturnTime = DateTime.Now;
                isReturning = true;
                
                // Configurar tarea para después del movimiento
                // The idle animation starts 1 s later without waiting for the walk to finish.
                idleAnimationTime = DateTime.Now.AddMilliseconds(1000); // Tiempo estimado del movimiento
            }
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error en ReturnToPosition: " + ex.Message, 1000);
            isReturning = false;
        }
    }

    // Verificar y actualizar el retorno del portero
    private void UpdateGoalkeeperReturn()
    {
        // Clears isReturning only after 5 s, so a new ReturnToPosition call in between restarts
        // the timer.
        try
        {
            if (isReturning && goalkeeper != null && goalkeeper.Exists() && Game.Player?.Character != null)
            {
                // Verificar si han pasado 5 segundos desde que comenzó el retorno
                if ((DateTime.Now - lastReturnTime).TotalSeconds >= 5)
                {
                    // Calcular dirección hacia el jugador
                    Vector3 directionToPlayer = Game.Player.Character.Position - goalkeeper.Position;
                    float heading = Function.Call<float>(
                        Hash.GET_HEADING_FROM_VECTOR_2D,
                        directionToPlayer.X,
                        directionToPlayer.Y
                    );
                    
                    // Orientar al portero hacia el jugador usando Heading
                    goalkeeper.Heading = heading;
                    
                    // Finalizar el estado de retorno
                    goalkeeper.Task.PlayAnimation("mini@triathlon", "idle_a", 8.0f, -1, AnimationFlags.Loop);
                    isReturning = false;
                }
            }
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error en UpdateGoalkeeperReturn: " + ex.Message, 1000);
            isReturning = false;
        }
    }

    /// <summary>
    /// Base spot 2 m past the goal, shifted sideways by 30% of the ball's world-X offset and
    /// clamped to ±3 m. Example: 6 m gives 1.8, 20 m gives 3.
    /// </summary>
    private Vector3 GetGKReturnPosition()
    {
        if (mainGoal == null) return initialPosition;
        
        Prop ball = World.GetClosestProp(goalkeeper.Position, REACTION_DISTANCE, new Model(BALL_MODEL));
        
        if (ball != null && ball.Exists())
        {
            Vector3 ballPos = ball.Position;
            
            // Movimiento lateral suave en vez de seguimiento agresivo
            float lateralOffset = (ballPos.X - initialPosition.X) * 0.3f; 
            lateralOffset = Math.Max(-3f, Math.Min(3f, lateralOffset));
            
            // Mantener posición base pero con pequeño ajuste lateral
            return new Vector3(
                initialPosition.X + lateralOffset,
                initialPosition.Y,
                initialPosition.Z
            );
        }

        return initialPosition;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            // E and Q use fixed passes (20/0.1 and 40/0.3). X only starts charging, and OnKeyUp
            // fires the shot.
            case Keys.F10: // Mostrar menú
                _menu.ShowMenu();
                break;
            case Keys.E: // Pase corto            
                PerformPass(20f, 0.1f);
                break;
            case Keys.Q: // Pase largo
                PerformPass(40f, 0.3f);
                break;
            case Keys.X: // Tiro - empezar a cargar
                isCharging = true;                
                break;
        }
    }

    /// <summary>
    /// Spawns a ball 0.5 m above the ground under the player. The ground height is read through a
    /// pointer, hence unsafe.
    /// </summary>
    public unsafe void CreateBall()
    {
        Vector3 playerPos = Game.Player.Character.Position;
        float groundZ;
        void* groundZPtr = &groundZ;
        Function.Call(Hash.GET_GROUND_Z_FOR_3D_COORD, playerPos.X, playerPos.Y, playerPos.Z, groundZPtr, false);
        Vector3 pos = new Vector3(playerPos.X, playerPos.Y, groundZ + 0.5f);

        Model ballModel = new Model(BALL_MODEL);
        if (ballModel.IsLoaded || ballModel.Request(500))
        {
            Prop ball = World.CreateProp(ballModel, pos, Vector3.Zero, false, false);
            if (ball != null)
            {
                ball.IsPersistent = true;
                // The ball is made dynamic and unfrozen so physics and the ApplyForce calls move
                // it.
                Function.Call(Hash.SET_ENTITY_DYNAMIC, ball.Handle, true);
                Function.Call(Hash.FREEZE_ENTITY_POSITION, ball.Handle, false);
                
                // Agregar a la lista de balones creados
                createdBalls.Add(ball);
                
                // Crear blip para el balón
                Blip ballBlip = Function.Call<Blip>(Hash.ADD_BLIP_FOR_ENTITY, ball.Handle);
                Function.Call(Hash.SET_BLIP_SPRITE, ballBlip.Handle, 1);
                Function.Call(Hash.SET_BLIP_ALPHA, ballBlip.Handle, 0);
                Function.Call(Hash.SET_BLIP_SCALE, ballBlip.Handle, 0.6f);
                Function.Call(Hash.SET_BLIP_SHOW_CONE, ballBlip.Handle, true);
                createdBlips.Add(ballBlip);
            }
        }
    }

    private void SafeCleanupEntities()
    {
        // Limpiar portero de forma segura
        if (goalkeeper != null && goalkeeper.Exists())
        {
            goalkeeper.Task.ClearAll();
            goalkeeper.Delete();
            goalkeeper = null;
        }
    }

    /// <summary>
    /// Adds a sideways curve push of 15% of the power plus a small random spin.
    /// </summary>
    private void ApplyBallEffect(Prop ball, float power)
    {
        try 
        {
            if (ball == null || !ball.Exists()) return;

            // Aplicar fuerza lateral basada en la dirección del jugador
            Vector3 playerDirection = Game.Player.Character.ForwardVector;
            Vector3 lateralForce = Vector3.Cross(playerDirection, Vector3.WorldUp);
            
            // Añadir efecto curva
            float curveForce = power * 0.15f;
            SafeApplyBallForce(ball, lateralForce * curveForce);

            // Añadir rotación más controlada para no afectar la trayectoria
            float spinForce = 0.05f;
            Vector3 rotation = ball.Rotation;
            // Next(-5, 5) excludes 5, so each axis gets -0.25..0.20 before the 10% lerp.
            Vector3 randomSpin = new Vector3(
                this.random.Next(-5, 5) * spinForce,
                this.random.Next(-5, 5) * spinForce,
                this.random.Next(-5, 5) * spinForce
            );

            ball.Rotation = Vector3.Lerp(rotation, rotation + randomSpin, 0.1f);
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error en efectos de pelota: " + ex.Message, 1000);
        }
    }

    /// <summary>
    /// Main save routine. It does nothing while the keeper holds the ball or within THROW_COOLDOWN
    /// (2 s) of the last delivery. It blocks the script through Script.Wait for up to several
    /// seconds.
    /// </summary>
    private void CatchBall(Prop ball)
    {
        // Verificar que el portero no tenga la pelota y que haya pasado el cooldown
        if (!hasball && (DateTime.Now - lastThrowTime).TotalSeconds > THROW_COOLDOWN)
        {
            // BlockPermanentEvents is lowered for the duration and restored on every path out.
            bool previousBlockState = goalkeeper.BlockPermanentEvents;
            goalkeeper.BlockPermanentEvents = false;
            try
            {
                // Obtener velocidad y dirección de la pelota
                float ballSpeed = ball.Velocity.Length();
                Vector3 directionToBall = (ball.Position - goalkeeper.Position).Normalized;
                float heightDiff = ball.Position.Z - goalkeeper.Position.Z;
                
                // Determinar la mejor acción según la trayectoria
                Vector3 ballToKeeper = goalkeeper.Position - ball.Position;
                Vector3 rightSide = Vector3.Cross(goalkeeper.ForwardVector, Vector3.WorldUp);
                // The side is measured against the keeper's own right vector. The ±0.3 dead band
                // counts as central, and central balls take the non-lateral animations.
                float dotRight = Vector3.Dot(ballToKeeper, rightSide);
                
                bool isRightSave = dotRight > 0.3f;
                bool isLeftSave = dotRight < -0.3f;

                // Calcular distancia e impacto
                float distance = goalkeeper.Position.DistanceTo(ball.Position);
                float impactAngle = Vector3.Dot(ball.Velocity.Normalized, 
                    (goalkeeper.Position - ball.Position).Normalized);
                // impactAngle > 0.3 means the ball's velocity points within about 72° of the
                // keeper.
                bool isHeadingAtKeeper = impactAngle > 0.3f;

                // Ajustar tiempo de animación según la velocidad de la pelota
                int baseSpecialAnimTime = (int)(300 * (1 - ballSpeed / 100));
                int specialAnimTime = System.Math.Max(150, System.Math.Min(300, baseSpecialAnimTime));
                
                int baseStandardAnimTime = (int)(400 * (1 - ballSpeed / 100));
                int standardAnimTime = System.Math.Max(150, System.Math.Min(400, baseStandardAnimTime));
                
                int baseSaveTime = (int)(1000 * (1 - ballSpeed / 100));
                int saveTime = System.Math.Max(600, System.Math.Min(1000, baseSaveTime));

                // Mostrar información de depuración: ballSpeed, heightdiff, specialanimtime
                ShowInfoMessage($"Speed: {ballSpeed}, Height: {heightDiff}, AnimTime: {specialAnimTime}", 1000);
                
                // Si la pelota viene rápida y directa hacia el portero
                if (ballSpeed > 1.0f && isHeadingAtKeeper && distance < 10f)
                {
                    // A fast, direct ball within 10 m cuts both waits to 70%, e.g. 240 → 168 ms.
                    specialAnimTime = (int)(specialAnimTime * 0.7f);
                    standardAnimTime = (int)(standardAnimTime * 0.7f);
                }

                // Seleccionar animación basada en la altura e impacto angular
                if (ballSpeed > 1.0f)
                {
                    if (heightDiff > 1.5f)
                    {
                        // Pelota alta - múltiples opciones
                        if (isRightSave || isLeftSave)
                        {
                            goalkeeper.Task.PlayAnimation("anim@veh@btype@side_ds@base",
                                "jump_out", 8.0f, -1, AnimationFlags.AllowRotation);
                            ShowInfoMessage("Estirada Alta", 1000);
                            Script.Wait(specialAnimTime);
                            // Añadir animación adicional para asegurar captura
                            Script.Wait(standardAnimTime);
                            
                            // Aplicar fuerza en la dirección de la parada
                            PerformDirectionalSave(ball, directionToBall, ballSpeed);
                        }
                        else
                        {
                            goalkeeper.Task.PlayAnimation("anim@amb@nightclub@mini@dance@dance_solo@jumper@",
                                "high_left_up", 8.0f, -1, AnimationFlags.AllowRotation);
                            ShowInfoMessage("Salto Alto Central", 1000);
                            Script.Wait(specialAnimTime);
                            // Aplicar fuerza en la dirección de la parada
                            PerformDirectionalSave(ball, directionToBall, ballSpeed);
                        }
                    }
                    else if (heightDiff > 0.5f)
                    {
                        // Pelota media - posiciones laterales
                        if (isRightSave || isLeftSave)
                        {
                            goalkeeper.Task.PlayAnimation("nm@stunt_jump",
                                "jump_intro", 8.0f, -1, AnimationFlags.AllowRotation);
                            if (isLeftSave)
                                goalkeeper.Heading += 180f;
                            ShowInfoMessage("Estirada Media", 1000);
                            Script.Wait(specialAnimTime);
                            // Aplicar fuerza en la dirección de la parada
                            PerformDirectionalSave(ball, directionToBall, ballSpeed);
                        }
                    }
                    else
                    {
                        // Pelota baja
                        if (ballSpeed > 12f)
                        {
                            if (isRightSave || isLeftSave)
                            {
                                goalkeeper.Task.PlayAnimation("anim@veh@btype@side_ds@base",
                                    "jump_out", 8.0f, -1, AnimationFlags.AllowRotation);
                                if (isLeftSave)
                                    goalkeeper.Heading += 180f;
                                ShowInfoMessage("Estirada Rasa Rápida", 1000);
                                Script.Wait(specialAnimTime);
                                // Aplicar fuerza en la dirección de la parada
                                PerformDirectionalSave(ball, directionToBall, ballSpeed);
                            }
                            else
                            {
                                goalkeeper.Task.PlayAnimation("anim@arena@celeb@flat@solo@no_props@",
                                    "slide_c_player_a", 8.0f, -1, AnimationFlags.AllowRotation);
                                ShowInfoMessage("Barrida Rasa Rápida", 1000);
                                Script.Wait(specialAnimTime);
                                // Aplicar fuerza en la dirección de la parada
                                PerformDirectionalSave(ball, directionToBall, ballSpeed);
                            }
                        }
                        else
                        {
                            goalkeeper.Task.PlayAnimation("missheistfbi3b_ig6_v2",
                                "rubble_slide_alt_gunman", 8.0f, -1, AnimationFlags.AllowRotation);
                            ShowInfoMessage("Agachada", 1000);
                            Script.Wait((int)(specialAnimTime * 1.5f));
                            // Aplicar fuerza en la dirección de la parada
                            PerformDirectionalSave(ball, directionToBall, ballSpeed);
                        }
                    }

                    // Animación adicional de impacto más corta para pelotas rápidas
                    Script.Wait(System.Math.Min(600, (int)(600 * (1 - ballSpeed / 100))));

                    // Detener animación anterior
                    Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, goalkeeper.Handle);
                }

                // Añadir efecto visual de impacto
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, goalkeeper.Handle);
                Function.Call(Hash.SHAKE_GAMEPLAY_CAM, "SMALL_EXPLOSION_SHAKE", 0.2f);

                // Recepción de la pelota según la velocidad
                if (ballSpeed < 0.5f)
                {
                    // Si la distancia a la pelota es menor a 3.75m realiza una recepción controlada aleatoria
                    if (distance < 3.75f)
                    {
                        // Elegir una recepción aleatoria (1, 2 o 3) para pelotas lentas
                        var rnd = new System.Random();
                        int slowBallChoice = rnd.Next(0, 3); // 0, 1, 2
                        
                        switch(slowBallChoice)
                        {
                            case 0:
                                // Primera opción: Aguantar con animación de recogida
                                goalkeeper.Task.PlayAnimation("anim@mp_snowball", 
                                    "pickup_snowball", 8.0f, -1, AnimationFlags.None);
                                Script.Wait(600); // Esperar menos tiempo
                                break;
                                
                            case 1:
                                // Segunda opción: Acción de Deliver directa
                                // Elegir aleatoriamente si se despeja con mano o pie
                                bool useHandPass = rnd.Next(0, 2) == 0;
                                hasball = true;
                                DeliverBall(ball, useHandPass);
                                goalkeeper.BlockPermanentEvents = previousBlockState;
                                return; // Terminar aquí, no se realiza ninguna otra acción
                                
                            case 2:
                                // Tercera opción: Quedarse quieto (sin hacer nada)
                                break;
                        }
                    }
                }

                // Mejorar la detección para pelotas rápidas
                if (ballSpeed > 15f )
                {
                    // Animación de recepción brusca para pelotas rápidas
                    goalkeeper.Task.PlayAnimation("missfam1_yachtbattleincar01",
                        "franklinonbonnet_yachtjump_fail", 8.0f, -1, AnimationFlags.None);
                    Script.Wait(500);

                    // Pelota rebota pero pierde mucha energía
                    Vector3 reboundDir = (ball.Position - goalkeeper.Position).Normalized;
                    ball.ApplyForce(reboundDir * ballSpeed * 0.5f, new Vector3(), ForceType.MaxForceRot2);

                    // Verificar si el jugador está cerca para distribuir
                    float playerDistance = Game.Player.Character.Position.DistanceTo(ball.Position);
                    // If the player is more than 15 m away, the keeper runs after the rebound
                    // after a 1 s pause. Otherwise it returns to its spot.
                    if (playerDistance > 15f) // Si el jugador está lejos
                    {
                        // Volver a atrapar la pelota
                        Script.Wait(1000);
                        goalkeeper.Task.RunTo(ball.Position, true, -1);
                    }
                    else
                    {
                        // Volver a la posición original
                        ReturnToPosition();
                    }
                }
                else
                {
                    // Animación de recepción suave para pelotas más lentas
                    goalkeeper.Task.PlayAnimation("missmic4",
                        "catch", 8.0f, -1, AnimationFlags.None);
                    Script.Wait(500);

                    int boneIndex = 57;

                    Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY,
                        ball.Handle,
                        goalkeeper.Handle,
                        boneIndex,
                        0f, 0f, 0f,
                        0f, 0f, 0f,
                        true,
                        true,
                        false,
                        true,
                        2,
                        true);

                    hasball = true;

                    // The ball is attached and then held for 1 s. DeliverBall detaches it and
                    // clears hasball.
                    Script.Wait(1000);

                    // Realizar el saque aleatoriamente a la mano o con el pie
                    var rnd = new System.Random();
                    bool useHandPass = rnd.Next(0, 2) == 0;
                    DeliverBall(ball, useHandPass);

                    // Forzar retorno a la posición inicial después de atrapar directamente
                    ReturnToPosition();
                }
                
                goalkeeper.BlockPermanentEvents = previousBlockState;
            }
            catch (Exception ex)
            {
              goalkeeper.BlockPermanentEvents = previousBlockState;
              UI.Screen.ShowSubtitle("Error en catch: " + ex.Message, 1000);
            }
        }
    }

    // Realizar parada direccional según posición de la pelota
    private void PerformDirectionalSave(Prop ball, Vector3 ballDirection, float ballSpeed)
    {
        // Calcular el ángulo relativo entre el portero y la pelota
        float relativeHeading = (float)System.Math.Atan2(-ballDirection.X, ballDirection.Y);
        
        // Ajustar la orientación del portero para diferentes direcciones
        goalkeeper.Heading = relativeHeading * 57.2958f; // Convertir a grados
        
        // Calcular el factor de alcance en función de la distancia
        float distanceToKeeper = ball.Position.DistanceTo(goalkeeper.Position);
        // The reach grows 0.2 per metre and caps at 2 from 10 m on. Example: 5 m gives 1, so at 20
        // m/s each horizontal component is direction × 3.
        float reachFactor = System.Math.Min(distanceToKeeper * 0.2f, 2.0f);
        
        // Calcular fuerza de la parada basada en la dirección y la velocidad de la pelota
        Vector3 stopForce = new Vector3(
            ballDirection.X * (ballSpeed * 0.15f * reachFactor),
            ballDirection.Y * (ballSpeed * 0.15f * reachFactor),
            System.Math.Max(0.5f, ball.Position.Z - goalkeeper.Position.Z)
        );
        
        Function.Call(Hash.SET_PED_TO_RAGDOLL, goalkeeper.Handle, 
            800, 1000, 0, true, true, false);
            
        Function.Call(Hash.APPLY_FORCE_TO_ENTITY, goalkeeper.Handle, 
            1, // force type
            stopForce.X, 
            stopForce.Y, 
            stopForce.Z, 
            0.0f, 0.0f, 0.0f, // offset
            0, // bone index
            false, // bone axis
            true, // use soft pinning
            true, // local force
            true, // scale by mass
            true // physics force
        );
    }

    // Ajustar la posición del portero basado en la posición de la pelota
    private void AdjustPositionBasedOnBall(Vector3 ballPosition)
    {
        if (mainGoal == null) return;

        Vector3 gkPos = GetGKReturnPosition();
        
        // Vector desde la portería hasta el portero (profundidad)
        Vector3 depthVector = goalkeeper.Position - mainGoal.Position;

        // Vector desde la portería hasta la pelota
        Vector3 goalToBall = ballPosition - mainGoal.Position;

        // Límite máximo lateral
        float maxLateralDistance = KEEPER_SIDE_FREEDOM / 2;
        
        // Calcular posición con profundidad fija
        float fixedDepthDistance = KEEPER_BASE_DEPTH;
        Vector3 targetPos = mainGoal.Position + 
            Vector3.Normalize(goalToBall) * fixedDepthDistance;
            
        // Verificar distancia lateral
        float lateralOffset = Vector3.Dot(targetPos - mainGoal.Position, 
            Vector3.Cross(Vector3.WorldUp, depthVector.Normalized));
            
        if (Math.Abs(lateralOffset) > maxLateralDistance)
        {
            targetPos = gkPos + Vector3.Cross(Vector3.WorldUp, depthVector.Normalized) * 
                (Math.Sign(lateralOffset) * maxLateralDistance);
        }
        
        goalkeeper.Task.RunTo(targetPos, true, -1);
    }

    /// <summary>
    /// Releasing X fires the charged shot at the ball within 3 m of the player. The charge state is
    /// reset even if no ball is found.
    /// </summary>
    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.X && isCharging)
        {
            // Calcular potencia basada en tiempo de carga
            float power = Math.Min(chargeTime * 100f, 100f);

            // Buscar pelota cercana
            Prop ClosestBall = World.GetClosestProp(Game.Player.Character.Position, 3.0f, new Model(BALL_MODEL));
            if (ClosestBall != null)
            {
                // Asegurarse que el balón está libre
                Function.Call(Hash.SET_ENTITY_DYNAMIC, ClosestBall.Handle, true);
                Function.Call(Hash.FREEZE_ENTITY_POSITION, ClosestBall.Handle, false);

                // Animación de la patada - diferente según potencia
                float animBlendDelta = power > 75f ? 12.0f : 8.0f;
                Game.Player.Character.Task.PlayAnimation("melee@unarmed@streamed_core", 
                    "kick_close_a", animBlendDelta, -1, AnimationFlags.None);
                Script.Wait(200); // Delay para sincronizar con la animación

                // Aplicar fuerza basada en la potencia y proporciones del balon
                float force = 40f + ((power / 100f) * 60f);
                float verticalForce = (power / 100f) * 0.3f;
                float horizontalMultiplier = 1.0f + (power / 100f) * 0.2f;
                Vector3 playerDirection = Game.Player.Character.ForwardVector;
                
                // Ajustar la dirección ligeramente
                playerDirection.Z = verticalForce;
                playerDirection.X *= horizontalMultiplier;
                playerDirection.Y *= horizontalMultiplier;
                
                // Aplicar la fuerza como impulso único
                ClosestBall.ApplyForce(playerDirection * force, new Vector3(), 
                    ForceType.MaxForceRot2);

                // Aplicar efecto de la pelota después de la fuerza base
                ApplyBallEffect(ClosestBall, force);

                // Mostrar información del tiro
                string shotType = power >= 95f ? "~y~¡DISPARO PERFECTO!" : 
                                power >= 75f ? "~g~¡Tiro Potente!" :
                                power >= 50f ? "~b~Buen Tiro" : $"~w~Tiro Suave: {power:F0}%";
                UI.Notification.PostTicker(shotType, false, true);
            }

            // Reiniciar estado de carga
            isCharging = false;
            chargeTime = 0f;
        }
    }

    /// <summary>
    /// Handlers are removed first and added back at the end. Calling this more than once, as
    /// StartMod and the error path do, therefore never leaves duplicate subscriptions.
    /// </summary>
    public void CleanupMod()
    {
        try
        {
            // Desregistrar eventos primero
            Tick -= OnTick;
            KeyDown -= OnKeyDown;
            KeyUp -= OnKeyUp;
            if (_menu != null)
            {
                Tick -= _menu.OnTick;
            }

            // Reset variables del estado
            modStarted = false;
            hasball = false;
            showZones = false;
            isCharging = false;
            isReturning = false;
            chargeTime = 0f;
            lastThrowTime = DateTime.MinValue;
            previousBallPositions?.Clear();

            // Limpiar recursos en orden
            foreach (Blip blip in createdBlips.ToList())
            {
                if (blip != null && blip.Exists())
                    blip.Delete();
            }
            createdBlips.Clear();

            foreach (Prop ball in createdBalls.ToList())
            {
                if (ball != null && ball.Exists())
                {
                    // Balls are detached first so one held by the keeper is not deleted while
                    // attached.
                    Function.Call(Hash.DETACH_ENTITY, ball.Handle, true, true);
                    Script.Wait(50);
                    ball.Delete();
                }
            }
            createdBalls.Clear();

            if (goalkeeper != null && goalkeeper.Exists())
            {
                goalkeeper.Task.ClearAllImmediately();
                Script.Wait(50);
                goalkeeper.Delete();
                goalkeeper = null;
            }

            // Limpiar referencias
            mainGoal = null;
            initialPosition = Vector3.Zero;
            
            // Forzar recolección de basura
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Script.Wait(100);

            // Re-registrar eventos para próximo uso
            Tick += OnTick;
            KeyDown += OnKeyDown;
            KeyUp += OnKeyUp;
            if (_menu != null)
            {
                Tick += _menu.OnTick;
            }
        }
        catch (Exception ex)
        {
            UI.Screen.ShowSubtitle("Error en limpieza: " + ex.Message, 1000);
        }
    }

    /// <summary>
    /// Goal frame: a position plus a heading in degrees. Width 3.5 m and height 2.4 m are fixed.
    /// </summary>
    private class Goal
    {
        public Vector3 Position { get; private set; }
        public Vector3 Size { get; private set; }
        public Vector3[] PostPositions { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        public float Rotation { get; private set; }

        public Goal(Vector3 position, float rotation)
        {
            Position = position;
            Rotation = rotation;
            Width = 3.5f;      // Ancho entre postes
            Height = 2.4f;      // Altura de la portería
            Size = new Vector3(Width, 0.5f, Height);
            CalculatePostPositions();
        }

        private void CalculatePostPositions()
        {
            // Calcular posiciones de los postes basadas en la rotación
            float angle = Rotation * (float)Math.PI / 180f;
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);

            // The third entry is the point 2.4 m above the centre, not a rotated post.
            PostPositions = new Vector3[3] {
                Position + new Vector3(-Width/2 * cos, -Width/2 * sin, 0),  // Poste izquierdo
                Position + new Vector3(Width/2 * cos, Width/2 * sin, 0),    // Poste derecho
                Position + new Vector3(0, 0, Height)                         // Poste superior
            };
        }

        /// <summary>
        /// Axis-aligned check, like IsPointInGoal. The direction test uses world north, not
        /// Rotation.
        /// </summary>
        public bool IsGoal(Vector3 ballPosition, Vector3 ballVelocity)
        {
            // Verificar si la pelota está entre los postes
            bool withinWidth = Math.Abs(ballPosition.X - Position.X) < Width/2;
            bool withinHeight = ballPosition.Z - Position.Z < Height;
            bool correctDirection = Vector3.Dot(ballVelocity, Vector3.WorldNorth) > 0;

            return withinWidth && withinHeight && correctDirection;
        }

        /// <summary>
        /// Yellow 10 × 8 m rectangle centred on the goal and rotated with it. It is drawn only when
        /// zones are shown.
        /// </summary>
        public void DrawArea(bool showZones)
        {
            if (!showZones) return;

            // Área alrededor de la portería
            float width = 10f;
            float depth = 8f;
            
            float angle = Rotation * (float)Math.PI / 180f;
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            
            Vector3 leftBack = Position + new Vector3(
                -(width/2) * cos - (-depth/2) * sin,
                -(width/2) * sin + (-depth/2) * cos,
                0
            );

            Vector3 rightBack = Position + new Vector3(
                (width/2) * cos - (-depth/2) * sin,
                (width/2) * sin + (-depth/2) * cos,
                0
            );

            Vector3 leftFront = Position + new Vector3(
                -(width/2) * cos - (depth/2) * sin,
                -(width/2) * sin + (depth/2) * cos,
                0
            );

            Vector3 rightFront = Position + new Vector3(
                (width/2) * cos - (depth/2) * sin,
                (width/2) * sin + (depth/2) * cos,
                0
            );

            World.DrawLine(leftBack, rightBack, Color.Yellow);    // Línea trasera
            World.DrawLine(leftFront, rightFront, Color.Yellow);  // Línea frontal
            World.DrawLine(leftBack, leftFront, Color.Yellow);    // Línea izquierda
            World.DrawLine(rightBack, rightFront, Color.Yellow);  // Línea derecha
        }
    }
}
