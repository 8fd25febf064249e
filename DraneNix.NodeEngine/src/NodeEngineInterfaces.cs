using System;
using System.Collections.Generic;
using DraneNix.Core.Models;
using DraneNix.Core.Models.Node;
using DraneNix.Core.Models.User;
using System.DirectoryServices.AccountManagement;
using Ralriro.Common.Node;
using UserRequest = Ralriro.Common.User.UserRequest;

namespace DraneNix.NodeEngine
{
    /// <summary>
    /// Интерфейс для сборщика системной информации
    /// </summary>
    public interface INodeSystemInfoCollector
    {
        /// <summary>
        /// Собрать информацию о системе
        /// </summary>
        /// <returns>Системная информация</returns>
        NodeSystemInfo Collect();
    }

    /// <summary>
    /// Интерфейс для сборщика полной информации об узле (CPU + GPU + Memory + Registers)
    /// </summary>
    public interface INodeFullInfoCollector
    {
        /// <summary>
        /// Собрать полную информацию об устройстве
        /// </summary>
        NodeFullInfo Collect();
    }

    /// <summary>
    /// Интерфейс для сборщика информации о пользователях и их группах
    /// </summary>
    public interface IUserCollector
    {
        /// <summary>
        /// Получить всех пользователей системы
        /// </summary>
        IReadOnlyList<UserInfo> GetAllUsers();

        /// <summary>
        /// Получить все группы с их пользователями
        /// </summary>
        IReadOnlyList<GroupInfo> GetAllGroups();

        /// <summary>
        /// Получить все группы, включая группы без пользователей
        /// </summary>
        IReadOnlyList<GroupInfo> GetAllGroupsWithGroupsWithoutUsers();
    }

    /// <summary>
    /// Интерфейс для управления пользователями системы
    /// </summary>
    public interface IUserCommandService
    {
        /// <summary>
        /// Создать нового пользователя
        /// </summary>
        /// <param name="contextType">Контекст создания (локальный или доменный)</param>
        /// <returns>Информация о созданном пользователе</returns>
        UserInfo CreateUser(UserRequest request, ContextType contextType = ContextType.Machine);

        /// <summary>
        /// Обновить параметры пользователя
        /// </summary>
        void UpdateUser(string samAccountName, UserRequest request);

        /// <summary>
        /// Удалить пользователя
        /// </summary>
        /// <param name="samAccountName">SAM имя пользователя</param>
        void DeleteUser(string samAccountName);

        /// <summary>
        /// Включить пользователя
        /// </summary>
        /// <param name="samAccountName">SAM имя пользователя</param>
        void EnableUser(string samAccountName);

        /// <summary>
        /// Отключить пользователя
        /// </summary>
        /// <param name="samAccountName">SAM имя пользователя</param>
        void DisableUser(string samAccountName);

        /// <summary>
        /// Установить пароль пользователя
        /// </summary>
        /// <param name="samAccountName">SAM имя пользователя</param>
        /// <param name="newPassword">Новый пароль</param>
        void SetUserPassword(string samAccountName, string newPassword);

        /// <summary>
        /// Разблокировать пользователя (если заблокирован из-за ошибок входа)
        /// </summary>
        /// <param name="samAccountName">SAM имя пользователя</param>
        void UnlockUser(string samAccountName);

        /// <summary>
        /// Установить истечение срока действия пароля
        /// </summary>
        /// <param name="samAccountName">SAM имя пользователя</param>
        void ExpirePassword(string samAccountName);

        /// <summary>
        /// Установить срок действия учётной записи
        /// </summary>
        /// <param name="samAccountName">SAM имя пользователя</param>
        /// <param name="expirationDate">Дата истечения (null - бессрочно)</param>
        void SetAccountExpiration(string samAccountName, DateTime? expirationDate);

        /// <summary>
        /// Получить путь к профилю пользователя
        /// </summary>
        /// <param name="samAccountName">SAM имя пользователя</param>
        /// <returns>Путь к профилю</returns>
        string GetUserProfileFolder(string samAccountName);
    }

    /// <summary>
    /// Интерфейс для управления группами пользователей
    /// </summary>
    public interface IUserGroupCommandService
    {
        /// <summary>
        /// Создать новую группу
        /// </summary>
        /// <returns>Информация о созданной группе</returns>
        GroupInfo CreateGroup(CreateGroupRequest request);

        /// <summary>
        /// Обновить параметры группы
        /// </summary>
        void UpdateGroup(UpdateGroupRequest request);

        /// <summary>
        /// Удалить группу
        /// </summary>
        /// <param name="samGroupName">SAM имя группы</param>
        void DeleteGroup(string samGroupName);

        /// <summary>
        /// Добавить пользователя в группу
        /// </summary>
        /// <param name="userSamAccountName">SAM пользователя</param>
        /// <param name="samGroupName">SAM имя группы</param>
        void AddUserToGroup(string userSamAccountName, string samGroupName);

        /// <summary>
        /// Удалить пользователя из группы
        /// </summary>
        /// <param name="userSamAccountName">SAM пользователя</param>
        /// <param name="samGroupName">SAM имя группы</param>
        void RemoveUserFromGroup(string userSamAccountName, string samGroupName);
    }
    
    /// <summary>
    /// Package managers a Linux distribution may use; Unknown is the first member and therefore the
    /// default value of the enum.
    /// </summary>
    public enum LinuxPackageManager
    {
        Unknown,
        Apt,
        Dnf,
        Yum,
        Zypper,
        Apk,
        Pacman,
    }
}
