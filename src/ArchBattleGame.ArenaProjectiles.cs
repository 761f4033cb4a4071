using System;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.InputSystem;
#if UNITY_EDITOR || UNITY_STANDALONE || UNITY_WEBGL
using UnityEngine.InputSystem.UI;
#endif
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.CloudSave;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        private bool HasPendingOrAvailableMarcusReserve(UnitState marcus, ArenaMarcusReserveState reserve) =>
            IsMarcus(marcus) && !model.IsNyxFrozen(marcus) && (!reserve.Supplied || reserve.Shots > 0);

        private static void DrawArenaProjectile(Rect field, Bullet bullet)
        {
            if (Time.time < bullet.LaunchAt) return;
            float x = field.x + bullet.Position.x;
            float y = field.y + bullet.Position.y;
            float direction = bullet.Direction;
            float pulse = 0.85f + Mathf.Sin(Time.time * 35f + bullet.Position.x * 0.04f) * 0.15f;
            Color energy = bullet.Owner == Player.P1 ? Cyan : Orange;
            Color glow = new Color(energy.r, energy.g, energy.b, 0.22f * pulse);
            Color highlight = Color.Lerp(energy, Color.white, 0.45f);

            if (bullet.MaraHijacked)
            {
                DrawMaraOverrideProjectile(x, y, direction, bullet.Size, pulse, false, true, bullet.Owner);
                return;
            }

            if (bullet.OfficerId == "cassian-veyr")
            {
                DrawCassianArcNet(x, y, direction, bullet.Size, pulse, bullet.CassianLargeArcNet);
                return;
            }

            if (bullet.LyraSurpriseShot)
            {
                DrawLyraSurpriseProjectile(x, y, direction, bullet.Size, pulse);
                return;
            }

            if (bullet.TaliaDroneShot)
            {
                DrawTaliaDroneProjectile(x, y, direction, pulse);
                return;
            }

            if (bullet.JarekShot)
            {
                DrawJarekKobaltProjectile(x, y, direction, bullet.Size, pulse, bullet.JarekBreacherShot);
                return;
            }

            if (bullet.MarcusShot)
            {
                DrawMarcusAegisProjectile(x, y, direction, bullet.Size, pulse, bullet.MarcusReserveShot);
                return;
            }

            if (bullet.DariusShot)
            {
                DrawDariusFalconProjectile(x, y, direction, bullet.Size, pulse, bullet.DariusInterceptorShot);
                return;
            }

            if (bullet.NyxShot)
            {
                DrawNyxPhantomProjectile(x, y, direction, bullet.Size, pulse, bullet.NyxSignalShot, bullet.NyxPhantom, Time.time - bullet.LaunchAt);
                return;
            }

            if (bullet.MaraShot)
            {
                DrawMaraOverrideProjectile(x, y, direction, bullet.Size, pulse, bullet.MaraTakeoverShot, false, bullet.Owner);
                return;
            }

            if (bullet.KaelShot)
            {
                DrawKaelSturmkeilProjectile(x, y, direction, bullet.Size, pulse, bullet.KaelRamShot);
                return;
            }

            switch (bullet.Type)
            {
                case UnitType.Mech:
                    DrawEnergyRect(x, y, bullet.Size * 6.2f, 13f, glow, 6f);
                    DrawEnergyRect(x, y, bullet.Size * 5.2f, 6f, energy, 3f);
                    DrawEnergyRect(x, y, bullet.Size * 4.5f, 2f, Color.white, 1f);
                    DrawIonTrail(x - direction * bullet.Size * 4.2f, y, direction, energy, 3, 6f);
                    break;
                case UnitType.Soldier:
                    DrawEnergyRect(x, y, bullet.Size * 3.8f, 6f, glow, 3f);
                    DrawEnergyRect(x, y, bullet.Size * 3.1f, 2f, highlight, 1f);
                    DrawIonTrail(x - direction * bullet.Size * 2.2f, y, direction, energy, 2, 4f);
                    break;
                case UnitType.Scout:
                    DrawEnergyRect(x, y, bullet.Size * 3.2f, 11f, glow, 5f);
                    DrawEnergyRect(x, y, bullet.Size * 2.45f, 7f, energy, 3f);
                    DrawEnergyRect(x + direction * 3f, y, bullet.Size * 1.2f, 3f, Color.white, 1f);
                    DrawIonTrail(x - direction * bullet.Size * 2.3f, y, direction, energy, 3, 5f);
                    break;
                case UnitType.Tank:
                    float tankSize = bullet.Size + 8f;
                    DrawEnergyRect(x, y, tankSize + 13f, tankSize + 13f, glow, (tankSize + 13f) * 0.5f);
                    DrawEnergyRect(x, y, tankSize, tankSize, energy, tankSize * 0.5f);
                    DrawEnergyRect(x + direction * 2f, y - 2f, tankSize * 0.45f, tankSize * 0.45f, Color.white, tankSize * 0.23f);
                    DrawIonTrail(x - direction * tankSize, y, direction, energy, 4, 7f);
                    break;
                case UnitType.Aircraft:
                    DrawEnergyRect(x - direction * 2f, y, 30f, 12f, glow, 6f);
                    DrawEnergyRect(x, y, 24f, 7f, new Color(0.72f, 0.82f, 0.9f, 1f), 3f);
                    DrawEnergyRect(x + direction * 10f, y, 7f, 7f, highlight, 3f);
                    float hazardSize = 8f + pulse * 6f;
                    DrawEnergyRect(x - direction * (14f + hazardSize * 0.5f), y, hazardSize, 6f, Orange, 3f);
                    DrawEnergyRect(x - direction * (14f + hazardSize * 0.3f), y, hazardSize * 0.55f, 2f, Color.white, 1f);
                    DrawIonTrail(x - direction * 24f, y, direction, Orange, 4, 8f);
                    break;
                case UnitType.Artillery:
                    float artillerySize = bullet.Size + 10f;
                    DrawEnergyRect(x, y, artillerySize + 16f, artillerySize, glow, artillerySize * 0.5f);
                    DrawEnergyRect(x, y, artillerySize, artillerySize * 0.62f, energy, artillerySize * 0.31f);
                    DrawEnergyRect(x + direction * 3f, y, artillerySize * 0.45f, artillerySize * 0.3f, Color.white, artillerySize * 0.15f);
                    DrawIonTrail(x - direction * artillerySize, y, direction, energy, 5, 8f);
                    break;
                default:
                    DrawEnergyRect(x, y, bullet.Size * 3.5f, bullet.Size + 5f, glow, (bullet.Size + 5f) * 0.5f);
                    DrawEnergyRect(x, y, bullet.Size * 2.4f, bullet.Size, energy, bullet.Size * 0.5f);
                    DrawEnergyRect(x + direction * 2f, y, bullet.Size, 3f, Color.white, 1f);
                    break;
            }
        }

        private static void DrawCassianArcNet(float x, float y, float direction, float size, float pulse, bool large)
        {
            float width = size * 5f, height = size * 4.4f;
            Vector2 NetPoint(float across, float along) => new Vector2(
                x + ((across + along - 1f) * width * 0.5f) + direction * size * 0.45f * pulse * Mathf.Sin(across * Mathf.PI) * Mathf.Sin(along * Mathf.PI),
                y + (along - across) * height * 0.5f);
            Color primary = new Color(1f, 0.25f, 0.035f, 0.96f);
            Color secondary = new Color(1f, 0.68f, 0.12f, 1f);
            int segments = large ? 6 : 4;
            for (int u = 0; u <= segments; u++)
            {
                float fraction = u / (float)segments;
                bool boundary = u == 0 || u == segments;
                for (int p = 0; p < segments; p++)
                {
                    float start = p / (float)segments, end = (p + 1f) / segments;
                    if (boundary)
                    {
                        Color glow = new Color(1f, 0.2f, 0.025f, 0.24f * pulse);
                        DrawArenaVfxLine(NetPoint(fraction, start), NetPoint(fraction, end), 4f, glow);
                        DrawArenaVfxLine(NetPoint(start, fraction), NetPoint(end, fraction), 4f, glow);
                    }
                    DrawArenaVfxLine(NetPoint(fraction, start), NetPoint(fraction, end), boundary ? 1.7f : 1f, primary);
                    DrawArenaVfxLine(NetPoint(start, fraction), NetPoint(end, fraction), boundary ? 1.7f : 1f, secondary);
                }
                for (int p = 0; p <= segments; p++)
                {
                    Vector2 node = NetPoint(fraction, p / (float)segments);
                    DrawEnergyRect(node.x, node.y, 1.8f, 1.8f, new Color(1f, 0.91f, 0.62f, 0.95f), 0.9f);
                }
            }
            for (int vertical = -1; vertical <= 1; vertical += 2)
                DrawArenaVfxLine(new Vector2(x, y + vertical * height * 0.5f), new Vector2(x - direction * size * 2f, y + vertical * height * 0.55f), 1.2f, new Color(1f, 0.4f, 0.06f, 0.4f));
        }

        private static void DrawLyraSurpriseProjectile(float x, float y, float direction, float size, float pulse)
        {
            Color palette = new Color(0.68f, 0.28f, 1f, 1f), cyan = new Color(0.12f, 0.94f, 1f, 0.3f * pulse);
            DrawEnergyRect(x, y, size * 5.8f, size * 2.5f, new Color(palette.r, palette.g, palette.b, 0.22f * pulse), size * 1.25f);
            DrawEnergyRect(x, y, size * 4.7f, size * 1.45f, cyan, size * 0.72f);
            DrawEnergyRect(x, y, size * 3.8f, size * 0.72f, new Color(0.32f, 0.95f, 1f, 1f), size * 0.36f);
            DrawEnergyRect(x + direction * size * 0.5f, y, size * 2.1f, size * 0.3f, Color.white, size * 0.15f);
            DrawRotatedEnergyRect(x - direction * size * 1.7f, y, size * 1.4f, 2f, palette, 1f, 45f);
            DrawRotatedEnergyRect(x - direction * size * 2.25f, y, size, 2f, new Color(0.2f, 0.9f, 1f, 0.82f), 1f, -45f);
            DrawIonTrail(x - direction * size * 2.8f, y, direction, palette, 5, 7f);
        }

        private static void DrawTaliaDroneProjectile(float x, float y, float direction, float pulse)
        {
            Color cyan = new Color(0.12f, 0.9f, 1f, 1f), orange = new Color(1f, 0.66f, 0.08f, 1f);
            DrawEnergyRect(x, y, 24f, 8f, new Color(cyan.r, cyan.g, cyan.b, 0.22f * pulse), 4f);
            DrawEnergyRect(x, y, 18f, 3f, cyan, 1.5f);
            DrawEnergyRect(x + direction * 5f, y, 6f, 2f, orange, 1f);
            DrawIonTrail(x - direction * 11f, y, direction, cyan, 2, 5f);
        }

        private static void DrawJarekKobaltProjectile(float x, float y, float direction, float size, float pulse, bool breacher)
        {
            Color palette = new Color(0.08f, 0.82f, 1f, 1f), hull = new Color(0.035f, 0.16f, 0.42f, 1f), trim = new Color(1f, 0.62f, 0.06f, 1f);
            float width = breacher ? size * 4.8f : size * 3.7f, height = breacher ? size * 1.45f : size * 1.05f;
            DrawEnergyRect(x, y, width + 16f, height + 12f, new Color(palette.r, palette.g, palette.b, 0.2f * pulse), (height + 12f) * 0.5f);
            DrawEnergyRect(x - direction * 2f, y, width, height, hull, height * 0.5f);
            DrawEnergyRect(x, y - height * 0.28f, width * 0.78f, 2.2f, palette, 1.1f);
            DrawEnergyRect(x, y + height * 0.28f, width * 0.78f, 2.2f, palette, 1.1f);
            DrawEnergyRect(x + direction * width * 0.42f, y, height * 0.75f, height * 0.75f, trim, height * 0.38f);
            DrawEnergyRect(x + direction * width * 0.48f, y, height * 0.32f, height * 0.32f, Color.white, height * 0.16f);
            if (breacher)
            {
                float emitter = x - direction * width * 0.42f;
                DrawRotatedEnergyRect(emitter, y - height * 0.52f, height * 1.45f, 2.4f, palette, 1.2f, 35f * direction);
                DrawRotatedEnergyRect(emitter, y + height * 0.52f, height * 1.45f, 2.4f, new Color(1f, 0.72f, 0.18f, 0.86f), 1.2f, -35f * direction);
                DrawIonTrail(x - direction * width * 0.68f, y, direction, palette, 5, 7f);
            }
            else DrawIonTrail(x - direction * width * 0.6f, y, direction, palette, 4, 6f);
        }

        private static void DrawMarcusAegisProjectile(float x, float y, float direction, float size, float pulse, bool reserve)
        {
            Color cyan = new Color(0.12f, 0.9f, 1f, 1f), orange = new Color(1f, 0.66f, 0.1f, 1f), hull = new Color(0.025f, 0.09f, 0.18f, 1f);
            if (reserve)
            {
                float width = size * 4.8f, height = size * 1.7f, back = x - direction * width * 0.42f, front = x + direction * width * 0.43f;
                DrawEnergyRect(x, y, width + 9f, height + 8f, new Color(0.12f, 0.75f, 1f, 0.12f * pulse), 5f);
                DrawEnergyRect(x, y, width, height, hull, 3f);
                DrawEnergyRect(x - direction * size * 0.2f, y, width * 0.7f, height * 0.78f, new Color(0.3f, 0.4f, 0.49f, 1f), 2f);
                DrawEnergyRect(x, y - height * 0.3f, width * 0.64f, 1.5f, new Color(0.7f, 0.85f, 0.9f, 1f), 0.5f);
                DrawEnergyRect(x, y + height * 0.3f, width * 0.64f, 2f, hull, 0.5f);
                for (int stripe = 0; stripe < 2; stripe++) DrawEnergyRect(x - direction * size * (0.55f + stripe * 0.8f), y, 2.5f, height * 0.9f, orange, 0.5f);
                DrawRotatedEnergyRect(front - direction * 3f, y - height * 0.2f, height * 0.65f, 3f, orange, 1f, direction * 40f);
                DrawRotatedEnergyRect(front - direction * 3f, y + height * 0.2f, height * 0.65f, 3f, orange, 1f, -direction * 40f);
                DrawEnergyRect(front, y, 4f, height * 0.45f, new Color(1f, 0.92f, 0.65f, 1f), 1f);
                DrawEnergyRect(back, y, 3f, height * 1.05f, new Color(0.6f, 0.68f, 0.72f, 1f), 0.5f);
                DrawEnergyRect(back - direction * size, y, size * 1.6f, height * 0.5f, new Color(0.1f, 0.85f, 1f, 0.25f * pulse), 3f);
                DrawEnergyRect(back - direction * size * 0.6f, y, size, 3f, cyan, 1.5f);
                DrawIonTrail(back - direction * size * 1.5f, y, direction, cyan, 4, 5f);
                return;
            }
            float aegisWidth = size * 3.5f, aegisHeight = size;
            DrawEnergyRect(x, y, aegisWidth + 13f, aegisHeight + 10f, new Color(cyan.r, cyan.g, cyan.b, 0.2f * pulse), (aegisHeight + 10f) * 0.5f);
            DrawEnergyRect(x, y, aegisWidth, aegisHeight, hull, aegisHeight * 0.5f);
            DrawEnergyRect(x + direction * 2f, y, aegisWidth * 0.74f, aegisHeight * 0.42f, cyan, aegisHeight * 0.21f);
            DrawEnergyRect(x + direction * aegisWidth * 0.38f, y, aegisHeight * 0.58f, aegisHeight * 0.58f, Color.white, aegisHeight * 0.29f);
            DrawEnergyRect(x - direction * aegisWidth * 0.18f, y, 2.4f, aegisHeight * 1.1f, orange, 1.2f);
            DrawEnergyRect(x - direction * aegisWidth * 0.36f, y, 2.4f, aegisHeight * 0.92f, orange, 1.2f);
            DrawIonTrail(x - direction * aegisWidth * 0.62f, y, direction, cyan, 3, 6f);
        }

        private static void DrawDariusFalconProjectile(float x, float y, float direction, float size, float pulse, bool interceptor)
        {
            Color cyan = new Color(0.08f, 0.88f, 1f, 1f), orange = new Color(1f, 0.64f, 0.08f, 1f);
            if (!interceptor)
            {
                DrawEnergyRect(x, y, size * 4.1f, 9f, new Color(cyan.r, cyan.g, cyan.b, 0.2f * pulse), 4.5f);
                DrawEnergyRect(x, y, size * 3.4f, 3.5f, cyan, 1.75f);
                DrawEnergyRect(x + direction * size * 1.2f, y, size * 0.8f, 2f, Color.white, 1f);
                DrawEnergyRect(x - direction * size * 0.5f, y, 2f, 7f, orange, 1f);
                DrawIonTrail(x - direction * size * 1.8f, y, direction, cyan, 3, 6f);
                return;
            }
            float width = size * 4.6f;
            DrawEnergyRect(x, y, width + 17f, size * 2.2f, new Color(cyan.r, cyan.g, cyan.b, 0.2f * pulse), size * 1.1f);
            DrawEnergyRect(x - direction * size * 0.2f, y, width, size * 1.15f, new Color(0.72f, 0.86f, 0.94f, 1f), size * 0.57f);
            DrawEnergyRect(x, y, width * 0.58f, size * 0.48f, new Color(0.035f, 0.2f, 0.46f, 1f), size * 0.24f);
            DrawEnergyRect(x + direction * width * 0.43f, y, size * 0.9f, size * 0.9f, orange, size * 0.45f);
            DrawEnergyRect(x + direction * width * 0.49f, y, size * 0.38f, size * 0.38f, Color.white, size * 0.19f);
            DrawRotatedEnergyRect(x - direction * width * 0.18f, y - size * 0.7f, size * 1.25f, 2.4f, cyan, 1.2f, 35f);
            DrawRotatedEnergyRect(x - direction * width * 0.18f, y + size * 0.7f, size * 1.25f, 2.4f, cyan, 1.2f, -35f);
            DrawIonTrail(x - direction * width * 0.58f, y - 3f, direction, cyan, 4, 7f);
            DrawIonTrail(x - direction * width * 0.58f, y + 3f, direction, cyan, 4, 7f);
        }

        private static void DrawNyxPhantomProjectile(float x, float y, float direction, float size, float pulse, bool signal, bool phantom, float age)
        {
            Color violet = new Color(0.72f, 0.08f, 1f, phantom ? 0.58f : 1f), orange = new Color(1f, 0.25f, 0.025f, phantom ? 0.42f : 1f);
            float length = size * (signal ? 4.8f : 3.8f);
            DrawEnergyRect(x, y, length + 12f, 11f, new Color(violet.r, violet.g, violet.b, 0.18f * pulse), 5.5f);
            DrawEnergyRect(x, y, length, 3f, violet, 1.5f);
            for (int bar = -1; bar <= 1; bar++)
            {
                float barX = x - direction * (size * 0.6f + bar * size * 1.15f);
                float barY = y + Mathf.Sin(Time.time * 48f + bar * 2.6f) * 4f;
                Color barColor = bar == 0 && (!signal || age >= 0.35f) ? orange : violet;
                DrawEnergyRect(barX, barY, size * 0.65f, 2f, barColor, 1f);
            }
            if (!phantom && (!signal || age >= 0.35f))
            {
                DrawEnergyRect(x + direction * length * 0.24f, y, length * 0.48f, 4f, orange, 2f);
                DrawEnergyRect(x + direction * length * 0.42f, y, size * 0.55f, 2f, Color.white, 1f);
            }
            DrawIonTrail(x - direction * length * 0.58f, y, direction, violet, signal ? 5 : 3, 6f);
        }

        private static void DrawMaraOverrideProjectile(
            float x, float y, float direction, float size, float pulse, bool takeover, bool hijacked, Player owner)
        {
            Color energy = owner == Player.P1 ? Cyan : Orange, violet = new Color(0.78f, 0.08f, 0.92f, 1f);
            float length = size * (takeover || hijacked ? 4.9f : 3.7f);
            DrawEnergyRect(x, y, length + 15f, takeover ? 17f : 10f, new Color(violet.r, violet.g, violet.b, 0.2f * pulse), takeover ? 8.5f : 5f);
            DrawEnergyRect(x, y, length, 4f, energy, 2f);
            DrawEnergyRect(x + direction * length * 0.32f, y, size * 0.65f, 2f, Color.white, 1f);
            if (takeover || hijacked)
            {
                DrawRotatedEnergyRect(x, y - size * 0.7f, size * 1.55f, 2.2f, violet, 1.1f, 45f);
                DrawRotatedEnergyRect(x, y + size * 0.7f, size * 1.55f, 2.2f, energy, 1.1f, -45f);
                DrawEnergyRect(x - direction * length * 0.15f, y, 3f, size * 1.8f, violet, 1.5f);
            }
            DrawIonTrail(x - direction * length * 0.58f, y, direction, hijacked ? energy : violet, takeover ? 5 : 3, 6f);
        }

        private static void DrawKaelSturmkeilProjectile(float x, float y, float direction, float size, float pulse, bool ram)
        {
            Color red = new Color(1f, 0.12f, 0.025f, 1f), orange = new Color(1f, 0.48f, 0.04f, 1f), steel = new Color(0.76f, 0.8f, 0.84f, 1f);
            float length = size * (ram ? 5.2f : 4f);
            DrawEnergyRect(x, y, length + 15f, ram ? 16f : 10f, new Color(red.r, red.g, red.b, 0.2f * pulse), ram ? 8f : 5f);
            DrawEnergyRect(x - direction * size * 0.3f, y, length, ram ? 7f : 5f, steel, ram ? 3.5f : 2.5f);
            DrawEnergyRect(x + direction * length * 0.37f, y, size * 1.15f, ram ? 6f : 4f, orange, ram ? 3f : 2f);
            DrawEnergyRect(x + direction * length * 0.45f, y, size * 0.45f, 2f, Color.white, 1f);
            if (ram)
            {
                DrawRotatedEnergyRect(x - direction * length * 0.08f, y - size * 0.82f, size * 2.4f, 3f, orange, 1.5f, 32f);
                DrawRotatedEnergyRect(x - direction * length * 0.08f, y + size * 0.82f, size * 2.4f, 3f, red, 1.5f, -32f);
                DrawEnergyRect(x - direction * length * 0.52f, y, 3f, size * 2.4f, new Color(1f, 0.42f, 0.03f, 0.8f), 1.5f);
            }
            DrawIonTrail(x - direction * length * 0.62f, y, direction, ram ? orange : red, ram ? 7 : 4, 7f);
        }

        private static void DrawIonTrail(float x, float y, float direction, Color color, int particles, float spacing)
        {
            for (int particle = 0; particle < particles; particle++)
            {
                float alpha = 1f - (particle + 1f) / (particles + 1f);
                float wobble = Mathf.Sin(Time.time * 42f + x * 0.03f + particle * 2.7f) * 2f;
                float size = Mathf.Max(2f, 4f * alpha);
                Color trailColor = new Color(color.r, color.g, color.b, 0.2f + alpha * 0.55f);
                DrawEnergyRect(x - direction * spacing * particle, y + wobble, size, size, trailColor, size * 0.5f);
            }
        }

        private static void DrawEnergyRect(float centreX, float centreY, float width, float height, Color color, float radius)
        {
            GUI.DrawTexture(new Rect(centreX - width * 0.5f, centreY - height * 0.5f, width, height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, radius);
        }

        private static void DrawRotatedEnergyRect(float centreX, float centreY, float width, float height, Color color, float radius, float angle)
        {
            Matrix4x4 oldMatrix = GUI.matrix;
            RotateGuiAroundDesignPivot(angle, new Vector2(centreX, centreY));
            DrawEnergyRect(centreX, centreY, width, height, color, radius);
            GUI.matrix = oldMatrix;
        }

        private static void RotateGuiAroundDesignPivot(float angle, Vector2 pivot)
        {
            Matrix4x4 transform =
                Matrix4x4.TRS(new Vector3(pivot.x, pivot.y, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one) *
                Matrix4x4.TRS(new Vector3(-pivot.x, -pivot.y, 0f), Quaternion.identity, Vector3.one);
            GUI.matrix *= transform;
        }

        private void SpawnImpact(Vector2 position, UnitType type, bool fromAttacker, Color? energyOverride = null)
        {
            float duration = type == UnitType.Tank || type == UnitType.Artillery ? 0.48f
                : type == UnitType.Aircraft || type == UnitType.Soldier ? 0.4f : 0.32f;
            impactEffects.Add(new ImpactEffect
            {
                Position = position,
                Type = type,
                EnergyColor = energyOverride ?? (fromAttacker ? Cyan : Orange),
                StartedAt = Time.time,
                Duration = duration,
                Seed = Mathf.FloorToInt(Time.time * 1000f) + impactEffects.Count * 37 + (int)type * 101
            });
        }

        private bool TryMaraHijack(Bullet pulse)
        {
            Bullet target = null;
            float distance = float.PositiveInfinity;
            foreach (Bullet candidate in bullets)
            {
                if (candidate == pulse || candidate.Owner == pulse.Owner || candidate.NyxPhantom
                    || candidate.MaraTakeoverShot || Time.time < candidate.LaunchAt)
                    continue;
                float candidateDistance = Vector2.SqrMagnitude(candidate.Position - pulse.Position);
                float radius = Mathf.Max(16f, (candidate.Size + pulse.Size) * 1.15f);
                if (candidateDistance > radius * radius || candidateDistance >= distance) continue;
                target = candidate; distance = candidateDistance;
            }
            if (target == null) return false;
            float targetDamage = target.FromAttacker ? attackerConfig.Damage : defenderConfig.Damage;
            float pulseDamage = pulse.FromAttacker ? attackerConfig.Damage : defenderConfig.Damage;
            target.DamageScale *= targetDamage / Mathf.Max(0.1f, pulseDamage);
            target.Owner = pulse.Owner;
            target.FromAttacker = pulse.FromAttacker;
            target.Direction = pulse.Direction;
            target.VerticalSpeed = -target.VerticalSpeed;
            target.LaunchAt = Time.time + 0.12f;
            target.MaraHijacked = true;
            SpawnImpact(pulse.Position, UnitType.Mech, pulse.FromAttacker, new Color(0.78f, 0.08f, 0.92f, 1f));
            return true;
        }

        private static void DrawImpactEffect(Rect field, ImpactEffect impact)
        {
            float age = Mathf.Clamp01((Time.time - impact.StartedAt) / impact.Duration);
            float remaining = 1f - age;
            float weight = impact.Type == UnitType.Tank || impact.Type == UnitType.Artillery ? 1.25f
                : impact.Type == UnitType.Aircraft || impact.Type == UnitType.Soldier ? 1.08f : 0.82f;
            float radius = Mathf.Lerp(8f, 34f * weight, Mathf.Sqrt(age));
            float x = field.x + impact.Position.x;
            float y = field.y + impact.Position.y;
            Color energy = impact.EnergyColor;

            DrawEnergyRect(x, y, radius * 2f, radius * 2f, new Color(energy.r, energy.g, energy.b, 0.12f * remaining), radius);
            DrawEnergyRect(x, y, radius * 1.25f, radius * 1.25f, new Color(1f, 0.34f + energy.g * 0.25f, 0.08f, 0.42f * remaining), radius * 0.63f);
            DrawEnergyRect(x, y, radius * 0.58f, radius * 0.58f, new Color(1f, 0.94f, 0.72f, 0.8f * remaining), radius * 0.3f);

            int debrisCount = weight > 1.2f ? 12 : 8;
            for (int debris = 0; debris < debrisCount; debris++)
            {
                float angle = impact.Seed * 0.017f + debris * (Mathf.PI * 2f / debrisCount);
                float distance = radius * (0.72f + Mathf.Abs(Mathf.Sin(impact.Seed * 0.031f + debris * 4.17f)) * 0.42f);
                float dx = x + Mathf.Cos(angle) * distance;
                float dy = y + Mathf.Sin(angle) * distance;
                float size = Mathf.Max(2f, (5f - age * 2f) * weight);
                Color shardColor = debris % 3 == 0
                    ? new Color(energy.r, energy.g, energy.b, 0.85f * remaining)
                    : new Color(1f, 0.58f, 0.16f, 0.8f * remaining);
                DrawEnergyRect(dx, dy, size, size, shardColor, size * 0.5f);
            }
        }

        private bool BulletHitsObstacle(Bullet bullet)
        {
            for (int index = obstacles.Count - 1; index >= 0; index--)
            {
                if (obstacles[index].Rect.Contains(bullet.Position)
                    && obstacles[index] != bullet.PiercedObstacle)
                {
                    if (bullet.JarekBreacherShot && bullet.PiercedObstacle == null)
                    {
                        bullet.PiercedObstacle = obstacles[index];
                        obstacles[index].Hp -= 6f;
                        bullet.DamageScale *= 0.6f;
                        SpawnImpact(bullet.Position, UnitType.Tank, bullet.FromAttacker,
                            (bullet.Owner == Player.P1 ? Cyan : Orange));
                        if (obstacles[index].Hp <= 0f) obstacles.RemoveAt(index);
                        PlayExplosion(UnitType.Tank);
                        return false;
                    }
                    obstacles[index].Hp--;
                    SpawnImpact(bullet.Position, bullet.Type, bullet.FromAttacker, (bullet.Owner == Player.P1 ? Cyan : Orange));
                    if (obstacles[index].Hp <= 0f)
                        obstacles.RemoveAt(index);
                    PlayExplosion(bullet.Type);
                    return true;
                }
            }

            return false;
        }

        private bool BulletTouchesObstacle(Bullet bullet)
        {
            foreach (Obstacle obstacle in obstacles)
                if (obstacle.Rect.Contains(bullet.Position)) return true;
            return false;
        }
    }
}
