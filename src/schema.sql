create table if not exists prstamp(value);
create table if not exists prshows(id, name, room, firstdateandhour, repeatnumber, excludedates, ltext, stext, resa);
